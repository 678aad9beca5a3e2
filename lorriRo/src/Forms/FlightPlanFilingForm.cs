/*
 * Shows and drives a modal form for one filed flight plan: it lays out a scrolling column of
 * label/value rows, binds them to the filed plan's fields, writes user edits back to the plan and
 * to saved settings, and offers filing actions through a popup menu and up to two highlighted
 * bottom buttons. Entry goes through the static ShowDialog, which may pick or rebuild the filed
 * plan before building the form. The constructor creates the controls once, and _RefreshForm then
 * rebinds text, status colours and buttons from FFP on show, on each paint and after each change.
 * Actions run validation, then confirmation, then the FlightPlan.Filing call, and may reopen the
 * form on a reloaded record.
 */
namespace lorriRo.Forms
{
    using System;
    using lorriRo.Controls;
    using lorriRo.Database;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Each instance edits one filed plan (FFP) together with an optional associated flight plan
    /// (FP); controls are created once in OnConstruct and only their text, colours and enabled
    /// state change afterwards.
    /// </summary>
    class FlightPlanFilingForm : iForm, IVerticalProfileView
    {
        /// <summary>
        /// Set in _OnShowing and cleared in Dispose only while it still points at the disposing
        /// instance, so disposing an older form cannot clear a newer one.
        /// </summary>
        public static FlightPlanFilingForm ActiveInstance { get; private set; }

        /// <summary>
        /// What the form is opened for, passed as its int in the leg argument of ShowDialogAsync.
        /// </summary>
        public enum Mode
        {
            /// <summary> Showing an active filed plan whose time has run out. </summary>
            ViewExpiredActive,
        }

        /// <summary>
        /// Defers ShowDialog to the next platform tick so the caller, often a menu handler or a
        /// form that is closing, can finish before the modal dialog blocks; ShowDialog's bool
        /// result is discarded here.
        /// </summary>
        public static void ShowDialogAsync(IForm parentForm, FlightPlan.FiledPlan ffp, FlightPlan fp = null, int leg = 1)
        {
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                ShowDialog(parentForm, ffp, fp, leg);
            });
        }

        /// <summary>
        /// Returns false for a null plan, when rebuilding the plan fails, or when anything throws
        /// (the exception is logged); returns true once the modal form has been closed. A hidden
        /// parent is dropped and the dialog opens unowned instead.
        /// </summary>
        public static bool ShowDialog(IForm parentForm, FlightPlan.FiledPlan ffp, FlightPlan fp = null, int leg = 1)
        {
            if (ffp == null)
                return false;
            if (parentForm != null && !parentForm.Visible)
            {
                Log.CodingError("FPFF.ShowDialog() - parent Form was not Visible, so ignoring it: {0}, {1}", ffp, parentForm);
                parentForm = null;
            }
            try
            {
                // Without an explicit FP, the plan's associated flight plan is used only if it is
                // at least Similar_3_DiffSpeedSmall compatible; otherwise fp stays null and the
                // null-conditional calls below skip syncing and saving.
                fp = fp ?? ffp.AssociatedPlan_IfSimilar(FlightPlan.FFPCompatibility.Similar_3_DiffSpeedSmall);
                // Refreshes the clock from online UTC before the time comparisons made in the sync
                // check and in the form's status logic.
                Time.TrySynchOnlineUtcTime(2);

                // The explicit == false matters because the expression is a nullable bool: a null
                // fp yields null, which is not false, so no new filed plan is built. Only a
                // definite false from the sync check replaces ffp with one created from fp and the
                // old record.
                if (fp?.CheckSyncFPTimeToFFP(parentForm, ffp) == false)
                {
                    ffp = FlightPlan.FiledPlan.Create(fp, ffp);
                    if (ffp == null)
                        return false;
                }

                // The form's constructor is private, so this is the only place that builds one;
                // ShowDialog blocks until the user closes it.
                var form = new FlightPlanFilingForm(parentForm, ffp, fp);
                form.ShowDialog();

                // After the form closes, the associated plan is saved as active so edits pushed
                // into it, such as a cruise altitude change, persist.
                fp?.SaveActive();
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Error("FPFF-ShowDialog() - failed: {0}, {1}", ffp, ex);
                return false;
            }
        }

        /// <summary>
        /// Pre-filing fix-ups used by _FileNewPlan. A past departure time is offered a fix: the
        /// time is set to now plus one hour, rounded to a 15-minute step, and the user then picks
        /// the final time. Returns false if the user declines either dialog, so filing stops before
        /// validation.
        /// </summary>
        private static bool _CanFileNewPlan(IForm parentForm, FlightPlan.FiledPlan ffp, FlightPlan fp)
        {
            if (ffp.IsTooLateForFiling)
            {
                var exampleDTime = Utilities.GetDateTimeText(ffp.DepartureTimeLocal, true);
                var msg = $"You cannot File, because Your Flight Plan Departure time of '{exampleDTime}' is in the Past.\n\n" +
                          $"Please adjust this to a Future time instead.  Would you like to do this now?";

                iMessageBox.HighlightConfirmButton();

                if (iMessageBox.ShowModal(parentForm, msg,
                    "Departure in Past - Fix it?", iMessageBox.Buttons.YesNo) != iDialogResult.Yes)
                {
                    return false;
                }

                ffp.SetDepartureTimeUTC("FixPastDate", Utilities.RoundDateTimeTo15Min("FixPastDate", Time.UtcNow.AddHours(1)));
                if (!FlightPlan.Filing.UserSelectDepartureTimeLocal(parentForm, ffp, null, true))
                    return false;
            }

            // Only never-filed plans reach here, because the File option is offered only when
            // WasNeverFiled_AndNotArchived holds; a filed plan therefore counts as a coding error
            // rather than a user mistake.
            if (ffp.WasFiled)
            {
                Log.CodingError("CanFileNewPlan() - should not have been option for a non-UFFP: {0}", ffp);
                return false;
            }

            var profile = AircraftProfile.Current;
            var compat = ffp.CheckCompatibility(fp, profile);
            // When an associated plan exists and differs: compatibility values up to
            // Similar_4_DiffTimeLarge copy only FP's departure time and the profile's cruise speed
            // into the filed plan, while any value comparing greater re-applies the whole flight
            // plan to it.
            if (fp != null && compat != FlightPlan.FFPCompatibility.Same)
            {
                if (compat <= FlightPlan.FFPCompatibility.Similar_4_DiffTimeLarge)
                {
                    ffp.SetDepartureTimeUTC("CanFileNew", fp.DepartureTimeUTC);
                    ffp.AirspeedKnots = profile.CruiseSpeedKnots;
                }
                else
                {
                    ffp.ApplyFlightPlan(fp);
                }
            }

            return true;
        }

        /// <summary>
        /// Stores the plan pair first, because every control built in OnConstruct reads FFP for its
        /// initial text and editability.
        /// </summary>
        private FlightPlanFilingForm(IForm owner, FlightPlan.FiledPlan ffp, FlightPlan fp) : base(owner)
        {
            FFP = ffp;
            FP = fp;

            OnConstruct();
        }

        /// <summary>
        /// Builds every row and button once, top to bottom, tracking the running y coordinate
        /// through _AddDataLine's ref parameter. Some rows exist only in certain states, which
        /// leaves their fields null for later null checks.
        /// </summary>
        private void OnConstruct()
        {
            SetFullSizeFrame();

            var isExpired = FFP.IsTooLateForAmends;

            TitlebarText = "Flight Plan";
            var x = 2;
            var y = _titleBar.Bottom + 2;

            // Must be decided before the first _AddDataLine call, because that method strips
            // editing and click handlers from every row while it is false. Non-editable, completed
            // or too-late-for-amends plans become read-only.
            _isEditEnabled = true;
            if (!FFP.IsEditable || FFP.IsCompleted || isExpired)
                _isEditEnabled = false;

            // Reserves room under the scroll panel for the bottom button row: the remaining form
            // height minus 20 pixels of padding and one standard button height.
            var heightToBottomItem = Height - y - 20 - iButton.StandardHeight;
            MainScrollPanel = new ScrollablePanel(this, x, y, Width - (2 * x), heightToBottomItem);

            if (CurrentState.IsNightMode)
                MainScrollPanel.BackColor = iColors.Gray_Darker2;

            int numRows = 15;
            var h = ((_rowHeight + _rowSpace) * numRows) + 10;
            _panel = MainScrollPanel.AddControl(new iPanel(new Rectangle(0, 0, MainScrollPanel.Width, h)));
            // The unit label follows the distance display mode so it matches the converted speed
            // that BindAircraftProfile writes into the airspeed box.
            string speedStr = null;
            if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
                speedStr = "mph";
            else if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers)
                speedStr = "kph";
            else
                speedStr = "knots";

            y = 2;
            // The status row has no edit handler, so _AddDataLine leaves it disabled; it is
            // re-enabled and made clickable here only so a tap opens the options menu.
            TxtStatus = _AddDataLine("Status", "-", null, false, ref y);
            TxtStatus.Enabled = true;
            TxtStatus.BaseFont = iFonts.Tahoma14Bold;
            TxtStatus.IsClickable = true;
            TxtStatus.Click += TxtStatus_Click;

            // Plan type, flight type and special handling stay selectable only until the plan is
            // filed; after that a null handler makes these rows read-only.
            System.Action<iControl, bool> comboDropClickHandler = (FFP.WasFiled ? null : _txtComboDrop_Clicked);

            TxtPlanType = _AddDataLine("Plan Type", "", comboDropClickHandler, false, ref y);
            TxtFlightType = _AddDataLine("Flight Type", "", comboDropClickHandler, false, ref y);
            TxtSpecialHandling = _AddDataLine("Spec. Handling", "", comboDropClickHandler, false, ref y);

            var aircraftIdClickHandler = _txtComboDrop_Clicked;
            // The tail number can be changed only on an editable form and while the plan state is
            // earlier than Activated in the FiledPlanState ordering.
            if (!(_isEditEnabled && (FFP.State < FlightPlan.FiledPlanState.Activated)))
                aircraftIdClickHandler = null;
            TxtAircraftID = _AddDataLine("Tail Number", FFP.AircraftID, aircraftIdClickHandler, false, ref y);

            // Narrow screens get a separate description row. On wide screens
            // TxtAircraftDescription stays null and BindAircraftProfile folds type and colour into
            // the tail number text instead.
            if (!_isWideScreen)
                TxtAircraftDescription = _AddDataLine("Aircraft Desc", "", null, false, ref y);

            if (_isEditEnabled && aircraftIdClickHandler != null)
            {
                // The button is 80 pixels wide on screens under 600 pixels and 120 otherwise, and
                // the tail number box shrinks by that width plus a 10-pixel gap. Its label is
                // Create for zero profiles (highlighted), Edit for one, and Select for two or
                // more.
                var sel1BtnWidth = (Constants.Width < 600 ? 80 : 120);
                TxtAircraftID.Width -= sel1BtnWidth + 10;
                var profileCountUpTo2 = AircraftProfile.ProfileCountUpToTwo();
                var buttonStr = profileCountUpTo2 == 1 ? "Edit" : (profileCountUpTo2 == 0 ? "Create" : "Select");
                BtnSelectAircraftProfile = _panel.AddControl(new iButton(buttonStr, new Rectangle(TxtAircraftID.Right + 10, TxtAircraftID.Top, sel1BtnWidth, TxtAircraftID.Height)));
                BtnSelectAircraftProfile.Click += (iControl ctrl, Point pos) =>
                {
                    _txtComboDrop_Clicked(ctrl, true);
                };
                if (profileCountUpTo2 == 0)
                {
                    BtnSelectAircraftProfile.Highlighted = true;
                }
            }

            // Only the part of SpecialEquip before its first space is passed. If there is no space
            // (index -1) or the value starts with one (index 0), an empty string is passed; for
            // example 'ABC DEF' passes 'ABC'. BindAircraftProfile later rebinds with the full
            // value.
            var specialEquipSpaceIdx = string.IsNullOrEmpty(FFP.SpecialEquip) ? -1 : FFP.SpecialEquip.IndexOf(' ');
            FlightPlan.FiledPlan.Options.SpecialEquip_BindTextBox(
                specialEquipSpaceIdx > 0 ? FFP.SpecialEquip.Substring(0, specialEquipSpaceIdx) : "",
                FFP.SpecialEquip_PBN, out string txtVal, out string txtUnits);
            TxtSpecialEquip = _AddDataLine("Special Equip.", txtVal, null, false, ref y);
            TxtSpecialEquip.DisplayUnits = txtUnits;

            FlightPlan.FiledPlan.Options.Surveillance_BindTextBox(FFP.SurveilEquip, out txtVal, out txtUnits);
            TxtSurveilEquip = _AddDataLine("Surveillance", txtVal, null, false, ref y);
            TxtSurveilEquip.DisplayUnits = txtUnits;

            // The wake turbulence row exists only when the plan already has a value; otherwise
            // TxtWakeTurb stays null and BindAircraftProfile skips it.
            if (!string.IsNullOrEmpty(FFP.WakeTurbulence))
            {
                FlightPlan.FiledPlan.Options.Surveillance_BindTextBox(FFP.WakeTurbulence, out txtVal, out txtUnits);
                TxtWakeTurb = _AddDataLine("Wake Turb", txtVal, null, false, ref y);
            }

            // Starts with raw knots; the first bind replaces this with the speed converted to the
            // display units named in speedStr.
            TxtAirspeed = _AddDataLine("Airspeed", FFP.AirspeedKnots.ToString(), _OnModifyAirspeed, true, ref y, true); ;
            TxtAirspeed.DisplayUnits = speedStr;

            // Airport code rows accept uppercase only, up to 7 characters. Their handler looks up
            // the airport and shows its name as the box's units text.
            TxtDeparturePoint = _AddDataLine("Departure Point", "", _HandleEditAirportCode_Departure, false, ref y, true);
            TxtDeparturePoint.AllowLowercase = false;
            TxtDeparturePoint.MaxCharacters = 7;

            // The departure time is chosen through a picker rather than typed, so the text is
            // locked; the handler is removed when the plan does not allow editing the time.
            var departureTimeClickHandler = _SelectDepartureTime;
            if (!FFP.CanEditDepartureTime())
                departureTimeClickHandler = null;
            TxtDepartureTime = _AddDataLine("Departure Time", "-", departureTimeClickHandler, false, ref y);
            TxtDepartureTime.IsTextLocked = true;

            // Omitted for completed plans and for ones past arrival expiration that are not
            // active, so TxtTimeUntilDeparture may be null and is checked wherever it is used.
            if (!FFP.IsCompleted && !FFP.IsBeyondArrivalTimeExpiration_AndNotActive)
                TxtTimeUntilDeparture = _AddDataLine("Time Until Dep.", "-", null, false, ref y);

            TxtCruiseAltitude = _AddDataLine("Cruise Altitude", "", _OnModifyCruiseAltitude, true, ref y, true);
            TxtCruiseAltitude.DisplayUnits = "ft";

            // The route and remarks rows are half a row taller, and y is advanced by the same
            // amount so the next row does not overlap them.
            var extraRowSpace = _rowHeight / 2;
            TxtRoute = _AddDataLine("Flight Route", "", _HandleEditRoute, false, ref y, true);
            TxtRoute.Height += extraRowSpace;
            TxtRoute.AllowLowercase = false;
            y += extraRowSpace;

            TxtDestination = _AddDataLine("Destination", "", _HandleEditAirportCode_Destination, false, ref y, true);
            TxtDestination.AllowLowercase = false;
            TxtDestination.MaxCharacters = 7;

            TxtFlightDuration = _AddDataLine("Flight Duration", "", _SelectFlightDuration, false, ref y);
            TxtFlightDuration.IsTextLocked = true;

            TxtEstimatedArrivalTime = _AddDataLine("Est. Arrival Time", "", null, false, ref y);

            TxtRemarks = _AddDataLine("Remarks", FFP.Remarks, _OnModifyRemarks, false, ref y, true);
            TxtRemarks.Height += extraRowSpace;
            TxtRemarks.MaxCharacters = 120;
            y += extraRowSpace;

            // Fuel on board is entered as a duration through a selector, so typed text is locked
            // and the numeric flag only affects the keyboard mode.
            TxtFuelOnBoard = _AddDataLine("Fuel On Board", "", _SelectFuelOnBoard, true, ref y);
            TxtFuelOnBoard.IsTextLocked = true;

            TxtAlternateAirport1 = _AddDataLine("Alt. Airport #1", FFP.AlternateAirport1, _HandleEditAirportCode_Airport1, false, ref y, true);
            TxtAlternateAirport1.AllowLowercase = false;
            TxtAlternateAirport1.MaxCharacters = 7;

            TxtAlternateAirport2 = _AddDataLine("Alt. Airport #2", FFP.AlternateAirport2, _HandleEditAirportCode_Airport2, false, ref y, true);
            TxtAlternateAirport2.AllowLowercase = false;
            TxtAlternateAirport2.MaxCharacters = 7;

            // Once filed, the account name cannot change: both its handler and its editEnabled
            // argument are turned off.
            var accountNameClickHandler = _OnModifyPilotAccountName;
            if (FFP.WasFiled)
                accountNameClickHandler = null;

            TxtPilotAccountName = _AddDataLine("Account Name", FFP.PilotAccountName, accountNameClickHandler, false, ref y, !FFP.WasFiled);
            TxtPilotAccountName.KeyboardMode = KeyboardMode.Email;

            // The isMandatory flag underlines the label when the initial value is empty, drawing
            // attention to fields that _ValidateFlightPlan requires.
            TxtPilotName = _AddDataLine("Pilot Name", FFP.PilotName, _OnModifyPilotName, false, ref y, true, true);
            TxtPilotName.IsFirstLetterAlwaysCapitalized = true;

            TxtPilotAddress = _AddDataLine("Pilot Address", FFP.PilotAddress, _OnModifyPilotAddress, false, ref y, true);
            TxtPilotPhoneNumber = _AddDataLine("Pilot Phone#", FFP.PilotPhoneNumber, _OnModifyPilotPhoneNum, false, ref y, true, true);
            TxtPilotPhoneNumber.KeyboardMode = KeyboardMode.PhoneNumber;
            TxtPilotPhoneNumber.AllowLowercase = false;

            TxtPilotHomeBase = _AddDataLine("Pilot Home Base", FFP.PilotHomeBase, _HandleEditAirportCode_PilotHomeBase, false, ref y, true, true);
            TxtPilotHomeBase.AllowLowercase = false;
            TxtPilotHomeBase.MaxCharacters = 7;

            TxtNumberAboard = _AddDataLine("People Aboard", FFP.NumberAboard.ToString(), _OnModifyNumberAboard, true, ref y, true);

            // Filed plans get extra read-only rows for the timestamps they have. These rows are
            // not kept in fields, so they are never rebound while the form stays open. A
            // completion time is labelled Close for the Archived_Closed state and Cancel
            // otherwise.
            if (FFP.WasFiled)
            {
                if (FFP.FileTime.HasValue)
                    _AddDataLine("Filing Time", GetFormattedDisplayTime(FFP.FileTime.Value.ToLocalTime()),
                        null, false, ref y);

                if (FFP.ActivationTime.HasValue)
                    _AddDataLine("Activation Time", GetFormattedDisplayTime(FFP.ActivationTime.Value.ToLocalTime()),
                        null, false, ref y);

                if (FFP.CompletionTime.HasValue)
                {
                    if (FFP.State == FlightPlan.FiledPlanState.Archived_Closed)
                    {
                        _AddDataLine("Close Time", GetFormattedDisplayTime(FFP.CompletionTime.Value.ToLocalTime()),
                            null, false, ref y);

                        if (!string.IsNullOrEmpty(FFP.ClosingLocation))
                            _AddDataLine("Close Location", FFP.ClosingLocation,
                                null, false, ref y);
                    }
                    else
                    {
                        _AddDataLine("Cancel Time", GetFormattedDisplayTime(FFP.CompletionTime.Value.ToLocalTime()),
                            null, false, ref y);
                    }
                }
            }

            {
                // Links all row labels as font dependencies of one another, so they presumably
                // share a common font size.
                iControl.SetFontDependencies(_linkedLabels.ToArray());

                // Sizes the scroll content to the rows actually added, so the scrollbar range
                // matches the content.
                _panel.Height = y + 10;

                y = MainScrollPanel.Bottom + 10;

                // All bottom buttons start at the same x; _ConfigureBottomButtons assigns their
                // real positions, widths, visibility and the highlighted buttons' text and
                // actions.
                _btnOptions = AddButton("Options", x, y, 100, _btnOptionsClicked);

                _btnsHighlighted = new iButton[MAX_HIGHLIGHTED_BUTTONS];
                for (var i = 0; i < MAX_HIGHLIGHTED_BUTTONS; i++)
                {
                    var btn = AddButton("HB", x, y, 100);
                    btn.Highlighted = true;
                    _btnsHighlighted[i] = btn;
                }

                _btnClose = AddButton("Done", x, y, 100, _btnCloseClicked);

                _ConfigureBottomButtons();
            }

            // Fills the departure time, time-until and arrival rows before the first full bind.
            _OnDepartureTimeSetLocal(FFP.DepartureTimeLocal);

            _OnConstruct();
        }

        /// <summary>
        /// Lays out the bottom row as Options, then up to maxCols highlighted actions, then Done,
        /// all in equal widths. Example: a form 800 wide gives drawWidth 780 and maxCols 2; with
        /// two highlighted options numCols is 4, so the width is (770 / 4) - 10 = 182, and the
        /// lefts are 10, 202, 394 and 586.
        /// </summary>
        private void _ConfigureBottomButtons()
        {
            var drawWidth = Width - 20;
            var maxCols = Width < 550 ? 1 : 2;
            var allHighlightedOptions = _GetFirstHighlightedOptions(MAX_HIGHLIGHTED_BUTTONS);
            var visibleHighlights = Math.Min(maxCols, allHighlightedOptions.Count);
            var numCols = 2 + visibleHighlights;
            var visibleWidth = ((drawWidth - 10) / numCols) - 10;

            _visBtnList.Clear();
            _visBtnList.Add(_btnOptions);

            // Every highlighted button is hidden first, so one left over from an earlier state
            // disappears when fewer options apply now.
            foreach (var btn in _btnsHighlighted)
                btn.Visible = false;

            // Note: Must do this in reverse order, or they'll sort confusingly.
            for (var i = visibleHighlights - 1; i >= 0; i--)
            {
                var btn = _btnsHighlighted[i];
                var option = allHighlightedOptions[i];
                // This runs on every bind, so old handlers are removed first; without this, each
                // click would run every action ever assigned to the button.
                btn.ClearClickHandlers();
                btn.Text = option.Text;
                btn.Click += (iControl ctrl, Point point) =>
                {
                    // The option variable is declared inside the loop body, so each lambda
                    // captures its own option rather than the last one.
                    option.Action(Coordinate.Null, point, option.Arg);
                };
                _visBtnList.Add(btn);
            }

            _visBtnList.Add(_btnClose);

            // Done becomes the highlighted default when no action is highlighted or the plan is
            // archived.
            if (visibleHighlights <= 0 || FFP.IsArchived)
                _btnClose.Highlighted = true;

            var left = 10;
            foreach (var visBtn in _visBtnList)
            {
                visBtn.Left = left;
                visBtn.Width = visibleWidth;
                visBtn.Visible = true;

                left += visibleWidth + 10;
            }

            // Links the visible buttons for font sizing after their widths are final.
            iControl.SetFontDependencies(_visBtnList);
        }

        /// <summary>
        /// Clicking the status row opens the same options menu as the Options button, at the
        /// current pointer position.
        /// </summary>
        private void TxtStatus_Click(iControl btn, System.Drawing.Point mouseLoc)
        {
            _ShowOptions(Platform.Instance.MousePosition);
        }

        /// <summary>
        /// Opens the on-screen keyboard dialog bound to the box, which calls the field's change
        /// handler, then recomputes flight stats and rebinds the whole form.
        /// </summary>
        private void _EditTextBox(iControl ctrl, string labelText, System.Action<iControl, bool> textChangedHandler)
        {
            var tb = ctrl as iTextBox;
            EditTextBoxKeyboard.ShowDialog(this, labelText, tb, textChangedHandler);
            _OnPlanChanged("TextBoxEdited");
        }

        /// <summary>
        /// Ignores clicks on rows without an action. Otherwise it moves the focus highlight to this
        /// box first, then runs the action with isComplete false.
        /// </summary>
        private void _OnFieldClicked(iControl ctrl, System.Action<iControl, bool> action)
        {
            var tb = ctrl as iTextBox;
            if (tb == null || action == null) return;

            _ChangeFocusBox(tb);

            action(tb, false);
        }

        private void _btnOptionsClicked(iControl btn, System.Drawing.Point mouseLoc)
        {
            _ShowOptions(mouseLoc);
        }

        /// <summary>
        /// Builds a popup from _GetOptions. The title reflects VFR/IFR, an expired open plan, or an
        /// archived one, and an empty option list shows a message box instead of an empty menu.
        /// </summary>
        private void _ShowOptions(Point mouseLoc)
        {
            var ffp = FFP;

            var ffpTitle = ffp.IsVFR ? "VFR Plan" : "IFR Plan";
            if (ffp.IsBeyondArrivalTimeExpiration_AndOpen)
                ffpTitle = "EXPIRED Plan";

            var title = ffp.IsArchived ? "Archived Plan Options" : ffpTitle + " - Filing Options";
            var menu = new PopupMenu(title, Coordinate.Null, mouseLoc, this);
            foreach (var option in _GetOptions())
            {
                menu.AddItem(option.Text, option.Icon, option.Arg, option.Action);
                if (option.IsHighlighted)
                    menu.HighlightLastItem();
            }

            if (menu.MenuItemsCount == 0)
            {
                iMessageBox.ShowModal(this, "No options available for this Filed Plan.",
                    "No Options Available.", iMessageBox.Buttons.OK);
                return;
            }

            menu.Show();
        }

        /// <summary>
        /// One action entry, shared by the popup menu and the highlighted bottom buttons, so both
        /// offer exactly the same actions.
        /// </summary>
        class MenuOption
        {
            public string Text;
            public string Icon;
            public object Arg;
            public System.Action<Coordinate, System.Drawing.Point, object> Action;
            public bool IsHighlighted;
        }

        private MenuOption _AddMenuOption(string text, string icon, object arg, System.Action<Coordinate, System.Drawing.Point, object> action, bool isHighlighted = false)
        {
            return new MenuOption() { Text = text, Icon = icon, Arg = arg, Action = action, IsHighlighted = isHighlighted };
        }

        private MenuOption _AddMenuOption(string text, string icon, System.Action<Coordinate, System.Drawing.Point, object> action, bool isHighlighted = false)
        {
            return new MenuOption() { Text = text, Icon = icon, Arg = null, Action = action, IsHighlighted = isHighlighted };
        }

        /// <summary>
        /// Collects up to maxItems highlighted options in _GetOptions order; because _GetOptions is
        /// lazy, the break stops it from evaluating the rest.
        /// </summary>
        private List<MenuOption> _GetFirstHighlightedOptions(int maxItems)
        {
            var retList = new List<MenuOption>(maxItems);
            foreach (var option in _GetOptions())
            {
                if (option.IsHighlighted)
                    retList.Add(option);
                if (retList.Count >= maxItems)
                    break;
            }
            return retList;
        }

        /// <summary>
        /// Lazy iterator that recomputes the plan's state on each enumeration, so the menu and
        /// bottom buttons always reflect the current state. Options come in a fixed order:
        /// amend/undo, reload, file/activate/close/cancel, briefing, help.
        /// </summary>
        private IEnumerable<MenuOption> _GetOptions()
        {
            var ffp = FFP;

            var needsAmend = ffp.IsAmendNeeded();
            var isExpired = ffp.IsTooLateForAmends;
            var isOpen = ffp.IsOpen;
            var hasDepartedTooLongAgo = ffp.IsBeyondArrivalTimeExpiration_AndNotActive;
            var isArchived = ffp.IsArchived;
            var isIFR = ffp.IsIFR;

            var canFile = ffp.WasNeverFiled_AndNotArchived;
            // Activation needs a VFR plan that is filed now, with no pending amendment, and not
            // past its departure window. Closing needs an active VFR plan, and cancelling needs a
            // plan that is filed now.
            var canActivate = !needsAmend && !isIFR && ffp.IsFiledNow && !hasDepartedTooLongAgo;
            var canClose = !isIFR && ffp.IsActive;
            var canCancel = ffp.IsFiledNow;
            var canBrief = !isArchived && !needsAmend;

            var hasBrief = ffp.Briefing != null;

            // 1st Select
            if (needsAmend)
            {
                // When edits are pending, Amend is offered only while amendments are still
                // allowed, but Undo is offered in either case; both are highlighted.
                if (!isExpired)
                    yield return _AddMenuOption("Amend Plan", "Edit Current", _optionSelected_Amend, true);
                yield return _AddMenuOption("Undo Changes", "Undo Changes", _optionSelected_UndoChanges, true);
            }

            // Reload is offered when the app's current flight plan is not at least
            // Similar_5_DiffRoute compatible with this filed plan and no amendment is pending; it
            // is highlighted when the filed plan is active. The filed plan itself is passed as the
            // menu argument.
            var fp = CurrentState.FlightPlan;
            var isFFPActive = ffp.IsAtLeastAsSimilarAs(FlightPlan.FFPCompatibility.Similar_5_DiffRoute, fp);
            if (!isFFPActive && !needsAmend)
            {
                yield return _AddMenuOption("Reload " + FlightPlan.FiledPlan.Naming.GetFilenameStateSuffix(ffp.State) + " Flight Plan", null, ffp,
                    _optionSelected_RestoreFlightPlan, ffp.IsActive);
            }

            // 2nd Select
            if (canFile)
            {
                yield return _AddMenuOption("File Plan", menu_ForwardImgPath, _optionSelected_File, true);
            }
            if (canActivate)
            {
                yield return _AddMenuOption("Activate Plan", menu_ForwardImgPath, _optionSelected_Activate, true);
            }
            if (canClose)
            {
                // Close becomes highlighted once more than 30 minutes have passed since departure;
                // for a 14:00 UTC departure it is highlighted from just after 14:30.
                var departedTooLongAgo = Time.UtcNow > ffp.DepartureTimeUTC.AddMinutes(30);
                yield return _AddMenuOption("Close Plan", menu_ForwardImgPath, _optionSelected_Close,
                    departedTooLongAgo);
            }
            if (canCancel)
            {
                yield return _AddMenuOption("Cancel Plan", "Cancel VFR Plan", _optionSelected_Cancel);
            }

            // 3rd Select
            if (canBrief | hasBrief)
            {
                if (!canBrief && hasBrief)
                {
                    yield return _AddMenuOption("View Briefing", "Find", _optionSelected_ViewBrief);
                }
                else
                {
                    var getBriefingStr = !hasBrief ? "Get Briefing" : "Get/View Briefing";
                    yield return _AddMenuOption(getBriefingStr, "Find", _optionSelected_GetBrief);
                }
            }

            // 4th Select
            if (!isArchived)
            {
                yield return _AddMenuOption("Help", "ObstructionInfo", _optionSelected_Help);
            }

            // Last Select
            yield break;
        }

        private string menu_ForwardImgPath { get { return PopupMenu._ForwardImgPath; } }

        /// <summary>
        /// Shows fixed filing instructions in an unowned modal box; the plan and the form are not
        /// touched.
        /// </summary>
        private void _optionSelected_Help(Coordinate coord, System.Drawing.Point point, object tag)
        {
            var helpMsg =
                "iFly enables you to file your VFR or IFR flight plans online with Leidos Flight Service (LFS) " +
                "via the Internet.\n\n" +
                "If you file a VFR flight plan with iFly, you may then Activate, Close, or Cancel it using iFly, " +
                "or by calling Leidos Flight Service directly, 800-WX-BRIEF (800-992-7433).\n\n" +
                "For an Activated flight plan, if you fail to Close it within 30 minutes of the Estimated Time of " +
                "Arrival, Leidos Flight Service Search and Rescue operations will commence.  You must close your " +
                "Activated plans after landing using either iFly (if Internet is available) or by calling Leidos " +
                "Flight Service at 800-WX-BRIEF.\n\n" +
                "Use ATC to Activate/Close IFR flight plans.\n\n" +
                "You are encouraged to create an account with Leidos Flight Service at 'lmfsweb.afss.com' so " +
                "that your flight plans will become associated with your pilot profile.  When complete, enter " +
                "your Leidos Flight Service web account name into the 'Account Name' field on the Flight Filing form.\n\n" +
                "For further assistance call Leidos Flight Service at 800-WX-BRIEF (800-992-7433).";
            iMessageBox.ShowModal(null, helpMsg, "Online Filing Instructions (800-WX-BRIEF)", iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Edits the current aircraft profile, then copies it into the filed plan and rebinds.
        /// Exceptions are logged through the rate-limited logger and are not shown to the user.
        /// </summary>
        private void _optionSelected_Profile(Coordinate coord, System.Drawing.Point point, object tag)
        {
            try
            {
                AircraftProfileForm.EditAircraftProfile(this, false);
                FlightPlan.FiledPlan.Aircraft.ApplyAircraftProfile(FFP, AircraftProfile.Current);
                _OnPlanChanged("EditedAircraftProfile");
            }
            catch (System.Exception ex)
            {
                Log.ErrorLimited("FlightPlanFilingForm.EventHandler() - exception: {0}", ex);
            }
        }

        /// <summary>
        /// Recomputes the app's flight plan statistics before rebinding, so derived values shown in
        /// the form are current.
        /// </summary>
        private void _OnPlanChanged(string reason)
        {
            CurrentState.FlightData.UpdateFlightPlanStats();
            _RefreshForm();
        }

        /// <summary>
        /// Done saves the plan unless it is archived, then closes; _OnClosing also validates and
        /// saves the profile and settings.
        /// </summary>
        private void _btnCloseClicked(iControl btn, System.Drawing.Point mouseLoc)
        {
            _ApplyFormData();

            if (!FFP.IsArchived)
                FFP.SaveIfAllowed("FPFF.CloseClick");

            Close();
        }

        /// <summary>
        /// After this dialog closes, refreshes the flight plan form's list, if one is open, so it
        /// shows this plan's new state.
        /// </summary>
        protected override void _OnClosed()
        {
            base._OnClosed();

            FlightPlanForm.ActiveInstance?.RefreshScrollPanelContent();
        }

        private bool _ConfirmAction(string action)
        {
            return __ConfirmAction(action, FFP);
        }

        /// <summary>
        /// Static so CancelFiledPlan can use it without a form. For File and Activate it first
        /// computes the time until departure and refuses when that is one minute or less; for
        /// example, a departure 45 seconds away gives 0.75 minutes and is blocked. Returns true
        /// only on Yes.
        /// </summary>
        private static bool __ConfirmAction(string action, FlightPlan.FiledPlan ffp)
        {
            var add = "";
            if (action == "File" || action == "Activate")
            {
                var timeUntilDepart = ffp.DepartureTimeLocal - Time.Now;
                var departStr = GetDisplayDurationFormat((long)timeUntilDepart.TotalMilliseconds);
                add = $"\n\n(Departs in {departStr}.)";
                if (timeUntilDepart.TotalMinutes <= 1)
                {
                    iMessageBox.ShowModal(null, "Please change Departure Time to a future time either in this form, or in Flight Plan form.",
                        "Cannot File - Departure Time is past");
                    return false;
                }
            }

            // Sets which button the next message box highlights.
            iMessageBox.HighlightButtonIndex = 2;

            return iMessageBox.ShowModal(null, $"Do you want to {action} this flight plan online?{add}",
                $"{action} Flight Plan - Confirmation", iMessageBox.Buttons.YesNo) == iDialogResult.Yes;
        }

        /// <summary>
        /// Replaces the app's current flight plan with one generated from this filed plan.
        /// Declining the first prompt, or choosing Cancel on the save prompt, leaves everything
        /// unchanged.
        /// </summary>
        private void _optionSelected_RestoreFlightPlan(Coordinate coord, System.Drawing.Point point, object arg)
        {
            var ffp = arg as FlightPlan.FiledPlan;

            iMessageBox.HighlightConfirmButton();
            var ffpBasisSuffix = ffp.WasFiled ? "for this Filing" : "for the last Briefing";
            var btnClicked = iMessageBox.ShowModal(this,
                $"The current active Flight Plan does not match this Filed Plan.  Would you like to restore the Flight Plan that was used {ffpBasisSuffix}?",
                "Load Associated Flight Plan?", iMessageBox.Buttons.YesNo);
            if (btnClicked != iDialogResult.Yes)
                return;

            var curFP = CurrentState.FlightPlan;
            // The save prompt appears only for plans with at least 3 real waypoints and unsaved
            // changes; unsaved plans not yet in the list go through Save As.
            if (curFP.GetRealWaypointCount() >= 3 && curFP.CheckForUnsavedChanges())
            {
                iMessageBox.HighlightConfirmButton();
                btnClicked = iMessageBox.ShowModal(this,
                    $"Would you like to save the current Flight Plan '{curFP.Name}' now, to preserve any changes you might have made?",
                    "Save Current Flight Plan?", iMessageBox.Buttons.YesNoCancel,
                    "Save Current", "Don't Save", "Cancel");

                if (btnClicked == iDialogResult.Cancel)
                    return;

                if (btnClicked == iDialogResult.Yes)
                {
                    if (curFP.IsSavedToList)
                        curFP.Save();
                    else
                        FlightPlanForm.SaveFlightPlan_AS(this, curFP);
                }
            }

            // The route data is updated before the plan becomes current, so displays reading
            // CurrentState see computed route values.
            curFP = ffp.GenerateAssociatedFlightPlan();
            curFP.Route.UpdateRouteData();
            CurrentState.FlightPlan = curFP;

            // The owner is captured before Close. A FlightPlanForm owner is kept open so it can
            // show the restored plan, while any other owner is closed on the next tick.
            var parentToClose = Owner != null && Owner.GetType() != typeof(FlightPlanForm) ? Owner : null;
            Close();
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                parentToClose?.Close();
                FlightPlanForm.ActiveInstance?._OnPlanChanged("FlightPlanRestored");
            });
        }

        /// <summary>
        /// Filing runs on the next tick so the popup menu finishes closing before the validation
        /// and confirmation dialogs appear.
        /// </summary>
        private void _optionSelected_File(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Platform.Instance.ExecuteOnNextTick(_FileNewPlan);
        }

        /// <summary>
        /// The order matters: _CanFileNewPlan may change the departure time and copy data from FP,
        /// and validation must see those changes. Each step shows its own dialog and stops the
        /// chain on failure.
        /// </summary>
        private void _FileNewPlan()
        {
            if (!_CanFileNewPlan(this, FFP, FP)) return;
            if (!_ValidateFlightPlan("File")) return;
            if (!_ValidateAircraftProfile("File")) return;
            if (!_ConfirmAction("File")) return;

            if (FlightPlan.Filing.FileFlightPlan(FFP))
                _RefreshForm();
        }

        private void _optionSelected_Activate(Coordinate coord, System.Drawing.Point point, object tag)
        {
            _ActivateFFPOrShowExistingActiveFFP();
        }

        /// <summary>
        /// Compares the message box count before and after the attempt; if activation failed
        /// without any dialog explaining why, a generic failure is logged and shown.
        /// </summary>
        private void _ActivateFFPOrShowExistingActiveFFP()
        {
            var modalBoxesShownBeforeAttempt = iMessageBox.ModalBoxesShown;

            if (!_2ActivateFFPOrShowExistingActiveFFP() &&
                modalBoxesShownBeforeAttempt == iMessageBox.ModalBoxesShown)
            {
                Log.CodingError("Failed to Activate Filed Plan for unknown reason.");
                iMessageBox.ShowModal(this, "Failed to Activate Filed Plan for unknown reason.", "Failed to Activate", iMessageBox.Buttons.OK);
            }
        }

        /// <summary>
        /// Runs validation, profile check, confirmation, the single-active-plan check and the
        /// departure-window check in order, stopping at the first false. When the online activation
        /// fails, the user may force the local state to Activated. Either way it returns true,
        /// because dialogs have already been shown.
        /// </summary>
        private bool _2ActivateFFPOrShowExistingActiveFFP()
        {
            if (!_ValidateFlightPlan("Activate")) return false;
            if (!_ValidateAircraftProfile("Activate")) return false;
            if (!_ConfirmAction("Activate")) return false;
            if (!_EnsureNoExistingActivePlan()) return false;
            if (!_2ActivateFFP_EnsureValidDepartureTime()) return false;

            if (!FlightPlan.Filing.ActivateFlightPlan(FFP))
            {
                iMessageBox.HighlightConfirmButton();
                if (iMessageBox.ShowModal(null, "Our attempt to Activate this flight plan online has failed.  Would you like iFly to treat this Flight plan as 'Active' anyways?",
                    "Treat Plan as Active - Confirmation", iMessageBox.Buttons.YesNo,
                    "Treat as Active", "No, Leave as is") == iDialogResult.Yes)
                {
                    FFP.SetStateAndSave("ERR-ActivateFP-FORCED", FlightPlan.FiledPlanState.Activated);
                }
                iMessageBox.ShowModal(null, $"You can manually Activate, Cancel or Close filed plans by contacting {FlightPlan.Filing.WxBriefContactInfo}.",
                    "Direct Options with LFS", iMessageBox.Buttons.OK);
            }

            _RefreshForm();
            return true;
        }

        /// <summary>
        /// Only one filed plan may be active. Returns true when no active path is stored or it is
        /// this plan's own file, and clears a stale active path whose record no longer loads.
        /// Otherwise it offers to switch to the active plan, closing this form, and returns false.
        /// </summary>
        private bool _EnsureNoExistingActivePlan()
        {
            var activeFilepath = FlightPlan.FiledPlan.ActiveFiled.Path;
            if (activeFilepath == null || activeFilepath == FFP.Filepath)
                return true;

            var activePlan = FlightPlan.FiledPlan.Storage.LoadRecord("ActivePlanDoesNotMatchFFP", activeFilepath);
            if (activePlan == null)
            {
                FlightPlan.FiledPlan.ActiveFiled.ClearActiveFiledPath_Unexpected("ActivatingAnotherFFP", FFP);
                return true;
            }

            iMessageBox.HighlightConfirmButton();

            if (iMessageBox.ShowModal(this, $"Another Filed Plan is already Active.   iFly EFB won't allow you" +
                $" to activate this plan until you've Closed the currently active filed plan." +
                $"\n\nWould you like to view the Active Plan?", "Filed Plan Already Active",
                iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
            {
                Close();
                ShowDialogAsync(Owner, activePlan);
            }

            return false;
        }

        /// <summary>
        /// Activation needs a departure between 10 minutes ago and 30 minutes ahead. With now at
        /// 12:00 the window is 11:50 to 12:30; a 12:45 departure triggers the offer to move it to
        /// 12:15, which is then amended online before activation continues.
        /// </summary>
        private bool _2ActivateFFP_EnsureValidDepartureTime()
        {
            System.DateTime dt = FFP.DepartureTimeLocal;
            var nowLocal = Time.Now;
            var earliestDepartLocal = nowLocal - System.TimeSpan.FromMinutes(10);
            var latestDepartLocal = nowLocal + System.TimeSpan.FromMinutes(30);
            if ((dt < earliestDepartLocal) || (dt > latestDepartLocal))
            {
                var adjustedTimeLocal = Time.Now + System.TimeSpan.FromMinutes(15);
                var adjustedTimeStr = GetFormattedDisplayTime(adjustedTimeLocal);

                iMessageBox.HighlightConfirmButton();

                if (iMessageBox.ShowModal(null, $"To Activate this Flight Plan, the Departure Time " +
                    $"({GetFormattedDisplayTime(dt)}) must be within 30 minutes of the current time." +
                    $"\n\nWould you like iFly to set your actual departure time to 15 minutes from now?\n({adjustedTimeStr})\n",
                    "Activation Time Out-of-Range", iMessageBox.Buttons.YesNo)
                    == iDialogResult.Yes)
                {
                    FFP.SetDepartureTimeLocal("FFPF-CorrectDTtoAmend", adjustedTimeLocal);
                    // The changed time must reach the service before activating, so a failed
                    // amendment stops activation.
                    if (!_AmendFlightPlan("Activate"))
                        return false;
                }
                else
                {
                    iMessageBox.ShowModal(null, $"Before you can Activate this flight plan, you must set the 'Departure Time' within 30 minutes of the current time.",
                        "Departure Time Must Be Adjusted");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reverts the plan to the record saved on disk at the last online update, keeping the
        /// current associated flight plan. Nothing happens if the record fails to load.
        /// </summary>
        private void _optionSelected_UndoChanges(Coordinate coord, System.Drawing.Point point, object tag)
        {
            if (iMessageBox.ShowModal(null, "Do you wish to undo your recent changes made since the last time you sent an online update of this flight plan?",
                    "Undo Changes - Confirmation", iMessageBox.Buttons.YesNo, "Yes, Undo Changes", "No") == iDialogResult.Yes)
            {
                var oldFFP = FlightPlan.FiledPlan.Storage.LoadRecord("UndoChangesFFP", FFP.Filepath);
                if (oldFFP != null)
                {
                    var curFP = FFP.AssociatedPlan;
                    oldFFP.SetAssociatedPlan("UndoChanges", curFP);

                    // The recomputed data string is what IsAmendNeeded compares against; if it
                    // differs from the stored one, the difference is logged and the stored value
                    // replaced, so the restored plan does not immediately appear changed.
                    var newDataStr = FlightPlan.Filing.GetFiledPlanDataString("HasPlanDataChanged()", oldFFP);
                    if (newDataStr != oldFFP.LastFFPDataString)
                    {
                        Log.CodingError("FFP.UndoChanges - DataString changed unexpected: {0}", oldFFP);
                        oldFFP.SetLastFFPDataString("UndoChanges-Restore", newDataStr);
                    }

                    FFP = oldFFP;
                    // When the restored plan's association is at least Similar_2_DiffTimeTooBig
                    // compatible, the flight plan's departure time is pulled back to match it.
                    if (oldFFP.IsAssociationSimilar(FlightPlan.FFPCompatibility.Similar_2_DiffTimeTooBig))
                        curFP.SetDepartureTimeUTC("UndoChangesFFP", oldFFP.DepartureTimeUTC);
                    FFP.Save("FPFF-UndoChangesFFP");
                    _RefreshForm();
                }
            }
        }

        /// <summary>
        /// Amends through the same validate, profile check and confirm chain as filing; the form is
        /// rebound only on success.
        /// </summary>
        private void _optionSelected_Amend(Coordinate coord, System.Drawing.Point point, object tag)
        {
            if (!_ValidateFlightPlan("Amend")) return;
            if (!_ValidateAircraftProfile("Amend")) return;
            if (!_ConfirmAction("Amend")) return;

            if (_AmendFlightPlan(null))
                _RefreshForm();
        }

        /// <summary>
        /// A non-null addedReason means the amendment is one step of another action, such as
        /// Activate, and the success message names that next step. Returns false without a message
        /// when the amendment call fails.
        /// </summary>
        private bool _AmendFlightPlan(string addedReason)
        {
            if (!FlightPlan.Filing.AmendFlightPlan(addedReason, this, FFP, 1))
                return false;

            var reasonAddedSuffix = (addedReason == null ? "" : "\n\nNext iFly will move on to '" + addedReason + "' this Flight plan.");
            iMessageBox.ShowModal(null, $"Your filed plan has been Amended.{reasonAddedSuffix}",
                "Amend Flight Plan - Succeeded", iMessageBox.Buttons.OK);

            return true;
        }

        private void _optionSelected_Close(Coordinate coord, System.Drawing.Point point, object tag)
        {
            if (!_ConfirmAction("Close")) return;

            // Whether the plan was active is read before the close call, because a successful
            // close changes the plan's state.
            var isActive = FFP.IsActive;
            if (FlightPlan.Filing.CloseFlightPlan(FFP))
            {
                if (isActive)
                    FlightPlan.FiledPlan.ActiveFiled.Clear();

                // After a successful close the record is reloaded from disk, and the form reopens
                // on it if it is now completed, so the user sees the final state.
                var oldFFP = FlightPlan.FiledPlan.Storage.LoadRecord("CloseAndeReloadFFP", FFP.Filepath);
                Close();
                if (oldFFP == null)
                    Log.CodingError("FPFF.CloseFFP-FailedReload: {0}", FFP.Filepath);
                else if (oldFFP.IsCompleted)
                    ShowDialogAsync(Owner, oldFFP);
            }
            else
            {
                iMessageBox.ShowModal(null, $"You can manually Activate, Cancel or Close filed plans by calling " +
                    $"Leidos Flight Service directly (800-WX-BRIEF).", "Direct Options with LFS", iMessageBox.Buttons.OK);
            }
        }

        private void _optionSelected_Cancel(Coordinate coord, System.Drawing.Point point, object tag)
        {
            CancelFiledPlan(this, FFP);
        }

        /// <summary>
        /// Static so other forms can cancel a plan. A plan filed now is confirmed (unless past
        /// arrival expiration and not active) and cancelled online, then reopened from its reloaded
        /// record. A plan that is not filed now, or whose online cancel failed, and whose state is
        /// Filed or Activated, can only have its local record deleted after two confirmations.
        /// </summary>
        public static void CancelFiledPlan(IForm parentForm, FlightPlan.FiledPlan ffp)
        {
            if (ffp == null)
                return;

            var wasFiled = ffp.IsFiledNow;

            if (wasFiled && !ffp.IsBeyondArrivalTimeExpiration_AndNotActive && !__ConfirmAction("Cancel", ffp)) return;

            if (wasFiled && FlightPlan.Filing.CancelFlightPlan(ffp))
            {
                var oldFFP = FlightPlan.FiledPlan.Storage.LoadRecord("CancelAndeReloadFFP", ffp.Filepath);

                if (parentForm != null)
                    parentForm.Close();

                if (oldFFP == null)
                    Log.CodingError("FPFF.CancelFFP-FailedReload: {0}", ffp.Filepath);
                else 
                if (oldFFP.IsCompleted && parentForm != null)
                {
                    parentForm.Close();
                    ShowDialogAsync(parentForm.Owner, oldFFP);
                }
            }
            else if (ffp.State == FlightPlan.FiledPlanState.Filed
                || ffp.State == FlightPlan.FiledPlanState.Activated)
            {
                iMessageBox.HighlightButtonIndex = 1;
                if (iMessageBox.ShowModal(parentForm,
                    $"Are you sure you want to delete this Filed Plan record?  Deleting it here doesn't equate to deleting" +
                        $" or closing it with Leidos Flight Services, so you may still need to go to the website and" +
                        $" handle it there too.",
                    "Delete Filed Plan?", iMessageBox.Buttons.YesNo,
                    "Yes, Delete it", "No, Keep it") == iDialogResult.Yes)
                {
                    iMessageBox.HighlightButtonIndex = 1;
                    if (iMessageBox.ShowModal(parentForm,
                        $"Note, deleting a Filed Plan in this manner should be done rarely, and used to deal with " +
                            $"unusual circumstances where iFly didn't function as you needed it to.  Are you really sure" +
                            $" you want to delete this filed plan record?",
                        "Are you Really Sure?", iMessageBox.Buttons.YesNo,
                        "Yes, Delete it", "Keep it") == iDialogResult.Yes)
                    {
                        var filepathInRecents = FlightPlan.FiledPlan.Naming.GetFilepathInRecents(ffp);
                        Log.Warn("Deleting Filed Record: {0}", filepathInRecents);
                        // Deletes only the local record file in the recents folder; the messages
                        // around it tell the user the service may still hold the plan.
                        Utilities.Paths.TryDeleteFile(filepathInRecents);
                        iMessageBox.ShowModal(parentForm, "iFly Filed Plan Record has been deleted." +
                            "  If this Filed Plan is still open or active with Leidos Flight Service," +
                            " you will now need to close it with them directly or via their website.",
                            "Filed Plan Record Deleted");
                    }
                }
            }
        }

        private void _optionSelected_ViewBrief(Coordinate coord, System.Drawing.Point point, object tag)
        {
            ViewBriefing(this, FFP, Close);
        }

        private void _optionSelected_GetBrief(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Close();
            BriefingOptionsForm.ShowDialog(FFP);
        }

        /// <summary>
        /// Returns false when there is no briefing or briefing basis. PDF briefings show a summary
        /// box and open the PDF on OK; other briefings open in the XML viewer. onShowingPDF runs
        /// just before either viewer opens, letting the caller close first.
        /// </summary>
        public static bool ViewBriefing(IForm parentForm, FlightPlan.FiledPlan ffp, System.Action onShowingPDF = null)
        {
            var brief = ffp.Briefing;
            if (brief == null || brief.Basis == null)
            {
                Log.CodingError("ViewBriefing for null briefing?");
                return false;
            }

            // A never-filed plan first takes data from its associated flight plan (when Similar_3
            // compatible), so the summary compares against current planning data.
            if (ffp.WasNeverFiled)
            {
                var fp = ffp.AssociatedPlan_IfSimilar(FlightPlan.FFPCompatibility.Similar_3_DiffSpeedSmall);
                ffp.ApplyFlightPlan(fp);
            }

            if (brief.IsPDF)
            {
                var pdfBrief = brief as FlightPlan.PDFBriefing;

                var now = Time.UtcNow;
                var briefAB = pdfBrief.TimeStampUTC;
                // Briefing age is shown as hours:minutes:seconds, or as NOW when it is under 2
                // minutes old.
                var timeSinceBriefAB = Time.FromMinutes((now - briefAB).TotalMinutes);
                var timeSinceBriefABStr = timeSinceBriefAB.DisplayHHMMSS(true, false, false);
                if (timeSinceBriefAB.ToMinutes() < 2) // <2 minutes since get briefing
                    timeSinceBriefABStr = "NOW";

                var ffpStateSuffix = FlightPlan.FiledPlan.Naming.GetFilenameStateSuffix(ffp.State).ToUpper();

                string descr;
                System.DateTime depTimeUTC;
                // When the briefing is still valid for the plan, the plan's own endpoints and
                // departure time are shown; otherwise those of the briefing's basis.
                if (pdfBrief.IsValid(ffp))
                {
                    descr = ffp.DeparturePoint + "-" + ffp.Destination;
                    depTimeUTC = ffp.DepartureTimeUTC;
                }
                else
                {
                    var basis = pdfBrief.Basis;
                    descr = basis.DeparturePoint + "-" + basis.DestinationPoint;
                    depTimeUTC = basis.DepartureTimeUTC;
                }

                var addStr1 = "";
                if (!ffp.CheckIfBriefingSimilarEnough())
                {
                    var briefingRoute = brief.Basis.GetFullRoute() ?? "<???>";
                    var ffpData = new FlightPlan.FiledData(ffp);
                    var ffpRoute = ffpData.GetFullRoute();
                    addStr1 = $"\n\nFlight Plan Route no longer matches the Briefing:\n\n  Briefing:{briefingRoute}\n  Flight Plan:{ffpRoute}";
                }

                // A negative time until departure means the plan has departed; it is negated so
                // the text reads as a positive time ago.
                var timeUntilAB = Time.FromMinutes((depTimeUTC - now).TotalMinutes);
                var isDepartured = timeUntilAB < Time.Zero;
                if (isDepartured)
                    timeUntilAB = Time.Zero - timeUntilAB;
                var depTimeStr = $"{Utilities.GetDateTimeText(depTimeUTC.ToLocalTime(), true)} ({timeUntilAB.DisplayHHMMSS(true, false, false)})";
                var timeUntilABStr = isDepartured ? $"Departed: {depTimeStr} ago" : $"Departing: {depTimeStr} from now";

                // Equal departure times give a zero offset and no note. Otherwise a note shows
                // basis minus plan; for example, a basis at 15:00 against a plan at 14:30 shows a
                // 30-minute offset.
                var differentFlightRoute = brief.Basis.DepartureTimeUTC == ffp.DepartureTimeUTC;
                var depTimeOffsetUtc = differentFlightRoute ? Time.Zero : Time.FromMinutes((brief.Basis.DepartureTimeUTC - ffp.DepartureTimeUTC).TotalMinutes);
                if (!differentFlightRoute)
                    addStr1 += $"\n\nFlight Plan Departure Time no longer matches the Briefing ({depTimeOffsetUtc.DisplayHHMMSS(true, false, false)}):\n" +
                        $"  Briefing: {Utilities.GetDateTimeText(brief.Basis.DepartureTimeUTC.ToLocalTime(), true)} vs.\n" +
                        $"  Flight Plan: {Utilities.GetDateTimeText(ffp.DepartureTimeLocal, true)}";

                var yesNoMsg =
                    $"Opening Briefing in PDF viewer for:\n\n" +
                    $"  Flight Plan: {descr} [{ffpStateSuffix}]\n" +
                    $"  {timeUntilABStr}\n" +
                    $"  Briefing Age: {timeSinceBriefABStr}" + addStr1;
                iMessageBox.HighlightConfirmButton();
                if (iMessageBox.ShowModal(parentForm, yesNoMsg, "View - Flight Plan Briefing PDF",
                    iMessageBox.Buttons.OKCancel, "View PDF", "Cancel") == iDialogResult.OK)
                {
                    onShowingPDF?.Invoke();
                    pdfBrief.SharePDFFile(ffp);
                    return true;
                }
                return false;
            }
            // It's XML format Briefing, so show in the XML viewer:

            onShowingPDF?.Invoke();
            var form = new ViewXMLBriefingForm(null, ffp);
            form.ShowDialog();
            return true;
        }

        /// <summary>
        /// Closes this form first so the history list opens as a separate modal.
        /// </summary>
        private void _optionSelected_History(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Close();
            ShowHistoryForm();
        }

        public static void ShowHistoryForm()
        {
            var form = new ViewFiledPlanHistoryForm(null);
            form.ShowDialog();
        }

        public static void ShowFiledPlanSelectionForm()
        {
            var form = new SelectedFiledPlanForm(null);
            form.ShowDialog();
        }

        /// <summary>
        /// Checks the current aircraft profile, not the filed plan, for ID, type, colour,
        /// surveillance and special equipment. On failure it explains, then opens the profile
        /// editor on the next tick; _OnProfileEdited then copies the profile into the plan.
        /// </summary>
        private bool _ValidateAircraftProfile(string action)
        {
            _ApplyFormData();
            var profile = AircraftProfile.Current;
            if (string.IsNullOrEmpty(profile.AircraftType) ||
                string.IsNullOrEmpty(profile.AircraftColor) ||
                string.IsNullOrEmpty(profile.AircraftID) ||
                string.IsNullOrEmpty(profile.SpecialEquip) ||
                string.IsNullOrEmpty(profile.SurveilEquip))
            {
                iMessageBox.ShowModal(null, "To File your flight plan online, your Aircraft profile must have valid entries for ID, Type, Color, Surveillance Equipment, and Special Equipment.\n\n" +
                    "Please edit your profile to ensure valid entries for all of these fields.", "Aircraft Profile - Incomplete");

                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    AircraftProfile.UI.EditAircraftProfile(this, _OnProfileEdited);
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only one box shows the focus highlight at a time; the previous box is unfocused before
        /// the new one is recorded.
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
        /// Field checks before File, Activate or Amend, stopping at the first failure; all but the
        /// first show their own message. IFR plans being filed must have a future departure. The
        /// pilot name needs at least 5 characters and a space after the first character: 'Al Bo'
        /// passes, 'Alice' fails. Phone numbers need 10 digits, ignoring other characters. The home
        /// base needs 3 characters, fuel must cover the flight duration, and a route that repeats
        /// an endpoint asks for confirmation.
        /// </summary>
        private bool _ValidateFlightPlan(string action)
        {
            _ApplyFormData();

            if (!FFP.IsValidforFssFiling_Maybe)
            {
                return false;
            }

            if (action == "File")
            {
                if (FFP.IsIFR)
                {
                    var depTime = FFP.DepartureTimeUTC;
                    if (Time.UtcNow >= depTime)
                    {
                        iMessageBox.ShowModal(null, "IFR Flight Plans must be filed prior to estimated time of departure.  Please correct your flight plan before Filing it.",
                            "Cannot File - Estimated Departure Passed", iMessageBox.Buttons.OK);
                        return false;
                    }
                }
            }

            if (FFP.PilotName == null || FFP.PilotName.Length < 5 || FFP.PilotName.LastIndexOf(' ') < 1)
            {
                iMessageBox.ShowModal(null, "Please enter your first and last name under 'Pilot Name' before filing this plan.",
                    "Pilot Name Incomplete", iMessageBox.Buttons.OK);
                return false;
            }

            int numDigits = 0;
            if (FFP.PilotPhoneNumber != null)
            {
                foreach (var c in FFP.PilotPhoneNumber)
                {
                    if (Char.IsDigit(c))
                        numDigits++;
                }
            }

            if (numDigits < 10)
            {
                iMessageBox.ShowModal(null, "Please enter your 10-digit phone number under 'Pilot Phone#' before filing this plan.",
                    "Phone# Incomplete", iMessageBox.Buttons.OK);
                return false;
            }

            if (FFP.PilotHomeBase == null || FFP.PilotHomeBase.Length < 3)
            {
                iMessageBox.ShowModal(null, "Please enter your home airport code under 'Pilot Home Base' before filing this plan.",
                    "Home Airport Incomplete", iMessageBox.Buttons.OK);
                return false;
            }

            if (FFP.FuelOnBoardMsec < FFP.FlightDurationMsec)
            {
                iMessageBox.ShowModal(null, "You do not have enough fuel on board to complete this flight.  You may hand edit 'Fuel On Board' or 'Flight Duration' if you believe they are incorrect.",
                    "Not Enough Fuel On Board", iMessageBox.Buttons.OK);
                return false;
            }

            if (!string.IsNullOrEmpty(FFP.Route))
            {
                bool badRoute = false;
                if (_IsEqualOrStartsWith(FFP.DeparturePoint, FFP.Route, true))
                    badRoute = true;
                if (_IsEqualOrStartsWith(FFP.Destination, FFP.Route, false))
                    badRoute = true;
                // Only a No answer stops the action; Yes continues despite the route warning.
                if (badRoute &&
                    iMessageBox.ShowModal(null, "Please only insert Intermediate waypoints into the 'Flight Route' field, and omit the departure and destination waypoints.\n\n" +
                        "Do still you want to attempt to '" + action + "' this flight plan now?", "Flight Route Issue",
                        iMessageBox.Buttons.YesNo, "Yes, " + action, "No") == iDialogResult.No)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the route equals the endpoint, or (after commas become spaces) starts with
        /// 'endpoint ' for a departure or ends with ' endpoint' for a destination. For example,
        /// 'KAAA,XYZ' with departure 'KAAA' becomes 'KAAA XYZ' and matches.
        /// </summary>
        private bool _IsEqualOrStartsWith(string endPoint, string route, bool isDeparture)
        {
            if (string.IsNullOrEmpty(endPoint))
                return false;
            if (endPoint == route)
                return true;
            if (route.Contains(","))
                route = route.Replace(',', ' ');
            if (isDeparture)
                return route.StartsWith(endPoint + " ");
            return route.EndsWith(" " + endPoint);
        }

        private void _ApplyFormData()
        {
        }

        /// <summary>
        /// Edits the flight duration with a duration picker, then updates the duration and
        /// estimated arrival rows directly without a full rebind.
        /// </summary>
        private void _SelectFlightDuration(iControl ctrl, bool isComplete)
        {
            var duration = Time.FromMilliseconds(FFP.FlightDurationMsec);
            var selector = DurationSelectorForm.Create(this, duration, "Set Flight Duration");
            selector.ShowDialog();

            FFP.FlightDurationMsec = selector.SelectedDuration.Milliseconds;

            TxtFlightDuration.Text = GetDisplayDurationFormat(FFP.FlightDurationMsec);
            TxtEstimatedArrivalTime.Text = GetFormattedDisplayTime(FFP.GetArrivateTimeUTC().ToLocalTime());
        }

        /// <summary>
        /// Edits fuel on board with the same duration picker; _ValidateFlightPlan later requires it
        /// to be at least the flight duration.
        /// </summary>
        private void _SelectFuelOnBoard(iControl ctrl, bool isComplete)
        {
            var duration = Time.FromMilliseconds(FFP.FuelOnBoardMsec);
            var selector = DurationSelectorForm.Create(this, duration, "Set Fuel On Board");
            selector.ShowDialog();

            FFP.FuelOnBoardMsec = selector.SelectedDuration.Milliseconds;
            TxtFuelOnBoard.Text = GetDisplayDurationFormat(FFP.FuelOnBoardMsec);
        }

        /// <summary>
        /// The picker reports the chosen time through _OnDepartureTimeSetLocal, which updates the
        /// dependent rows.
        /// </summary>
        private void _SelectDepartureTime(iControl ctrl, bool isComplete)
        {
            FlightPlan.Filing.UserSelectDepartureTimeLocal(this, FFP, _OnDepartureTimeSetLocal, true);
        }

        /// <summary>
        /// The early return when the text has not changed stops recursion: _RefreshForm calls this
        /// method, and this method calls _RefreshForm only after a real change, so the second pass
        /// returns at once. The parameter drives only the displayed text; the wind query time,
        /// time-until and arrival values are read from FFP.
        /// </summary>
        private void _OnDepartureTimeSetLocal(System.DateTime departureTimeLocal)
        {
            string editedText = GetFormattedDisplayTime(departureTimeLocal);
            if (editedText == TxtDepartureTime.Text)
                return;

            TxtDepartureTime.Text = editedText;

            // Points wind lookups at the departure time, so data computed for this plan uses winds
            // for when it flies.
            Winds.Database.Instance.Times.SetQueryTimeUTC("FPFF.SetDepartTime", FFP.DepartureTimeUTC);

            if (TxtTimeUntilDeparture != null)
            {
                var timeUntilDepart = FFP.DepartureTimeLocal - Time.Now;
                TxtTimeUntilDeparture.Text = GetDisplayDurationFormat((long)timeUntilDepart.TotalMilliseconds);
            }

            TxtFlightDuration.Text = GetDisplayDurationFormat(FFP.FlightDurationMsec);
            TxtEstimatedArrivalTime.Text = GetFormattedDisplayTime(FFP.GetArrivateTimeUTC().ToLocalTime());

            _RefreshForm();
        }

        /// <summary>
        /// The trimmed name is saved in settings so later plans default to it, then copied into
        /// this plan.
        /// </summary>
        private void _OnModifyPilotAccountName(iControl ctrl, bool isComplete)
        {
            CurrentState.Settings.PilotFssAccountName = ctrl.Text.Trim();
            FFP.PilotAccountName = CurrentState.Settings.PilotFssAccountName;
        }

        private void _OnModifyPilotName(iControl ctrl, bool isComplete)
        {
            CurrentState.Settings.PilotName = ctrl.Text.Trim();
            FFP.PilotName = CurrentState.Settings.PilotName;
        }

        private void _OnModifyPilotAddress(iControl ctrl, bool isComplete)
        {
            CurrentState.Settings.PilotAddress = ctrl.Text.Trim();
            FFP.PilotAddress = CurrentState.Settings.PilotAddress;
        }

        private void _OnModifyPilotPhoneNum(iControl ctrl, bool isComplete)
        {
            CurrentState.Settings.PilotPhone = ctrl.Text.Trim();
            FFP.PilotPhoneNumber = CurrentState.Settings.PilotPhone;
        }

        /// <summary>
        /// The parsed count becomes the default for later plans, and settings are saved
        /// immediately.
        /// </summary>
        private void _OnModifyNumberAboard(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), ref FFP.NumberAboard);
            CurrentState.Settings.LastPlannedNumberAboard = FFP.NumberAboard;
            FFP.NumberAboard = CurrentState.Settings.LastPlannedNumberAboard;
            CurrentState.Settings.Save();
        }

        private void _HandleEditRoute(iControl ctrl, bool isComplete)
        {
            // Commas, with or without a trailing space, become single spaces; OnBindFormData turns
            // spaces back into ', ' for display. For example, 'X, Y,Z' is stored as 'X Y Z' and
            // shown as 'X, Y, Z'.
            FFP.Route = ctrl.Text.Trim().Replace(", ", " ").Replace(',', ' ');
        }

        private void _HandleEditAirportCode_Departure(iControl ctrl, bool isComplete)
        {
            FFP.DeparturePoint = _HandleEditAirportCode(ctrl, isComplete);
        }

        private void _HandleEditAirportCode_Destination(iControl ctrl, bool isComplete)
        {
            FFP.Destination = _HandleEditAirportCode(ctrl, isComplete);
        }

        private void _HandleEditAirportCode_Airport1(iControl ctrl, bool isComplete)
        {
            FFP.AlternateAirport1 = _HandleEditAirportCode(ctrl, isComplete);
        }

        private void _HandleEditAirportCode_Airport2(iControl ctrl, bool isComplete)
        {
            FFP.AlternateAirport2 = _HandleEditAirportCode(ctrl, isComplete);
        }

        /// <summary>
        /// Besides the plan, the home base is written into settings so later plans default to it.
        /// </summary>
        private void _HandleEditAirportCode_PilotHomeBase(iControl ctrl, bool isComplete)
        {
            FFP.PilotHomeBase = _HandleEditAirportCode(ctrl, isComplete);
            CurrentState.Settings.PilotHomeBase = FFP.PilotHomeBase;
        }

        /// <summary>
        /// Returns the trimmed code and shows the airport name as units text. Only 3- or
        /// 4-character codes are looked up; names longer than 20 minus the code length are cut to
        /// that length minus 2, followed by '...'. For example, a 4-character code allows 16, so a
        /// 25-character name becomes 14 characters plus '...'.
        /// </summary>
        private string _HandleEditAirportCode(iControl ctrl, bool isComplete)
        {
            var tb = ctrl as iTextBox;
            var newStr = ctrl.Text.Trim();

            var ap = Airport.Header.Null;

            if (newStr.Length > 2 && newStr.Length < 5)
                ap = NavDB.Find.AirportByCode(newStr);
            if (ap.IsValid)
            {
                var maxLen = 20 - newStr.Length;
                var apName = (string)ap.AirportName;
                if (apName.Length > maxLen)
                    apName = apName.Substring(0, maxLen - 2) + "...";

                tb.DisplayUnits = apName;
            }
            else
        {
                tb.DisplayUnits = null;
            }

            return newStr;
        }

        private void _OnModifyRemarks(iControl ctrl, bool isComplete)
        {
            FFP.Remarks = ctrl.Text.Trim();
        }

        /// <summary>
        /// The box shows speed in display units, so it is divided by the conversion factor and
        /// rounded back to knots; with a factor of 1.15, typing 115 stores 100.
        /// </summary>
        private void _OnModifyAirspeed(iControl ctrl, bool isComplete)
        {
            int speed = 0;
            Utilities.TryParse(ctrl.Text.Trim(), ref speed);
            FFP.AirspeedKnots = (int)Math.Round(speed / AircraftProfile.GetCruiseSpeedConversionFactor());
        }

        /// <summary>
        /// Saves the typed altitude as the last planned altitude. Only when editing is complete and
        /// the value changed are settings saved and, if the current flight plan uses simple
        /// altitude mode and is at least Similar_1_DiffTimeSmall compatible, its first waypoint's
        /// target altitude updated and saved.
        /// </summary>
        private void _OnModifyCruiseAltitude(iControl ctrl, bool isComplete)
        {
            var origAlt = FFP.CruiseAltitudeFeet;
            Utilities.TryParse(ctrl.Text.Trim(), ref FFP.CruiseAltitudeFeet);
            CurrentState.Settings.LastPlannedCruiseAltitudeFeet = FFP.CruiseAltitudeFeet;

            if (isComplete && (origAlt != FFP.CruiseAltitudeFeet))
            {
                CurrentState.Settings.Save();

                var fp = CurrentState.FlightPlan;
                if (fp != null && fp.Route.IsSimpleAltitudeMode() &&
                    FFP.IsAtLeastAsSimilarAs(FlightPlan.FFPCompatibility.Similar_1_DiffTimeSmall, fp))
                {
                    fp.Route.FirstWaypoint.TargetAltitude = Altitude.FromFeet(FFP.CruiseAltitudeFeet);
                    fp.SaveActive();
                }
            }
        }

        /// <summary>
        /// Converts ticks to a DateTime and formats it through the filed plan's timing helper.
        /// </summary>
        public static string GetFssTimeFormat(long ticks)
        {
            return GetFssTimeFormat(Time.CreateDateTime(ticks, "FlightPlanFiling.GetFssTimeFormat"));
        }

        public static string GetFssTimeFormat(System.DateTime dt)
        {
            return FlightPlan.FiledPlan.Timing.GetFssTimeFormat(dt);
        }

        public static string GetDisplayTimeFormat(long ticks)
        {
            var dt = Time.CreateDateTime(ticks, "FlightPlanFiling.GetDisplayTimeFormat");
            return FlightPlan.FiledPlan.Timing.GetDisplayTimeFormat(dt);
        }

        /// <summary>
        /// Appends the local UTC offset in parentheses, so every displayed time shows which zone it
        /// is in.
        /// </summary>
        public static string GetFormattedDisplayTime(System.DateTime dt)
        {
            return FlightPlan.FiledPlan.Timing.GetDisplayTimeFormat(dt) + " (" + Time.GetTimeZoneUTCOffset() + ")";
        }

        public static string GetFssDurationFormat(long msec)
        {
            return GetFssDurationFormat(Time.FromMilliseconds(msec));
        }

        public static string GetFssDurationFormat(Time duration)
        {
            return FlightPlan.FiledPlan.Timing.GetFssDurationFormat(duration);
        }

        public static string GetDisplayDurationFormat(long msec)
        {
            return FlightPlan.FiledPlan.Timing.GetDisplayDurationFormat(msec);
        }

        /// <summary>
        /// Adds one label/value row at y, advances y by a row plus spacing, and returns the value
        /// box. A read-only form strips editing and handlers from every row. With editEnabled, a
        /// click opens the keyboard editor, which calls changeHandler; otherwise a click calls
        /// changeHandler directly, as pickers and menus need. Editable boxes are chained so the
        /// keyboard's Done key reads Next and moves on.
        /// </summary>
        iTextBox _AddDataLine(string labelText, string defaultValue, System.Action<iControl, bool> changeHandler,
            bool isNumeric, ref int y, bool editEnabled = false, bool isMandatory = false)
        {
            if (!_isEditEnabled)
            {
                editEnabled = false;
                changeHandler = null;
            }
            // A row is clickable when it is editable or has a handler; both being off leaves it
            // disabled and drawn in the plain value font.
            var btnEnabled = editEnabled || changeHandler != null;

            var PAD = 5;
            var x = PAD;
            var width = MainScrollPanel.Width;

            var PAD2 = Constants.IsCompactLayout ? 0 : 10;

            var rowHeight = _rowHeight;
            var labelWidth = 150 - PAD2;
            var editX = x + labelWidth + PAD;
            var editWidth = width - editX - PAD;

            var labelFont = s_LabelFont;
            // An empty mandatory field gets the underlined label font; the label is chosen only
            // here, so it does not change when the field is filled later.
            if (string.IsNullOrEmpty(defaultValue) && isMandatory)
                labelFont = s_LabelFont_Mandatory;

            var lbl = _panel.AddControl(new iLabel(labelText, new Rectangle(x, y, labelWidth, rowHeight), 0, labelFont));
            var valueFont = btnEnabled ? s_ValueFont : s_ValueFont_Disabled;
            var tb = _panel.AddControl(new iTextBox(defaultValue, new Rectangle(editX, y, editWidth, rowHeight), 3, valueFont));
            tb.Enabled = btnEnabled;
            tb.IsClickable = btnEnabled;
            tb.MaxCharacters = 100;
            tb.KeyboardMode = (isNumeric) ? KeyboardMode.NumericOnly : KeyboardMode.Normal;
            tb.KeyboardMode.Flags |= KeyboardMode.ModeFlags.ShowDoneKey;
            tb.DisplayTextForDoneKey = "Done";
            tb.SuffixOnFocused = '|';
            _SetTBColors(tb);
            tb.AllowLowercase = true;

            System.Action<iControl, bool> clickHandler = changeHandler;

            if (editEnabled)
            {
                clickHandler = (iControl ctrl, bool isComplete) =>
                {
                    _EditTextBox(ctrl, labelText, changeHandler);
                };
            }

            tb.Click += (iControl ctrl, Point mouseLoc) =>
            {
                _OnFieldClicked(ctrl, clickHandler);
            };

            if (_firstTextBox == null) _firstTextBox = tb;

            if (editEnabled)
            {
                if (_prevTextBox != null)
                {
                    _prevTextBox.NextTextBox = tb;
                    _prevTextBox.DisplayTextForDoneKey = "Next";
                }
                _prevTextBox = tb;
            }

            _linkedLabels.Add(lbl);

            // Options like this make a label/value on same line, whereas others are one under the other:
            var twoRows = true;
            if (twoRows)
                y += (rowHeight + _rowSpace);

            return tb;
        }

        /// <summary>
        /// Applies day or night colours. Disabled boxes keep their background in day mode and get a
        /// dark brush at night. Enabled boxes use the orange changed brush, focused or not, when
        /// needsAmend is set, which _UpdateStatus uses to mark edited fields.
        /// </summary>
        void _SetTBColors(iTextBox tb, bool needsAmend = false)
        {
            if (tb == null) return;

            var isDayMode = (!CurrentState.IsNightMode);

            if (!tb.Enabled)
            {
                if (!isDayMode)
                {
                    tb.TextColor = iColors.Gray_Light;
                    tb.BackgroundBrush = s_DisabledNightBrush;
                }
                tb.OutlinePen = isDayMode ? iPens.Black : iPens.Lighter2Gray;
            }
            else
            {
                tb.OutlinePen = isDayMode ? iPens.Black_Width3 : iPens.Lighter2Gray_Width2;
                tb.BackgroundBrush = needsAmend ? s_ChangedBrush : s_EnabledBrush;
                tb.BackgroundBrush_Focused = needsAmend ? s_ChangedBrush : s_EnabledFocusedBrush;
                tb.OutlinePen_Focused = isDayMode ? iPens.Red_Darker_Width4 : iPens.LightGrayBlue_Width4;
                if (!isDayMode)
                    tb.TextColor = iColors.Gray_Lighter;
            }
        }
        
        /// <summary>
        /// Chooses the menu by the identity of the clicked control; any control other than the
        /// three combo rows (the tail number box or the profile button) opens aircraft profile
        /// selection.
        /// </summary>
        private void _txtComboDrop_Clicked(iControl ctrl, bool isComplete)
        {
            var mousePos = Platform.Instance.MousePosition;

            if (ctrl == TxtPlanType)
            {
                _SelectPlanType(mousePos);
                return;
            }

            if (ctrl == TxtFlightType)
            {
                _SelectFlightType(mousePos);
                return;
            }

            if (ctrl == TxtSpecialHandling)
            {
                _SelectSpecialHandling(mousePos);
                return;
            }

            AircraftProfile.UI.SelectProfile(this, _OnProfileEdited);
        }

        void _SelectPlanType(Point loc)
        {
            var menu = new PopupMenu("Select Flight Rules", Coordinate.Null, loc, this);

            _AddPlanTypeMenuOption(menu, "IFR");
            _AddPlanTypeMenuOption(menu, "VFR");

            menu.Show();
        }

        /// <summary>
        /// The option name is parsed into the flight rules enum, so each name passed here must
        /// match an enum member; the item is checked when it equals the plan's current type.
        /// </summary>
        private void _AddPlanTypeMenuOption(PopupMenu menu, string optionName)
        {
            var isChecked = (FFP.Type.ToString() == optionName);
            FlightPlan.FlightRulesType rulesType = (FlightPlan.FlightRulesType)Utilities.Enums.Parse(typeof(FlightPlan.FlightRulesType), optionName);
            menu.AddItem(optionName, RadioImage(isChecked), rulesType, _SelectPlanTypeOption);
        }

        private void _SelectPlanTypeOption(Coordinate coord, System.Drawing.Point mouseLoc, FlightPlan.FlightRulesType rulesType)
        {
            FFP.Type = rulesType;
            _RefreshForm();
        }

        void _SelectFlightType(Point loc)
        {
            var menu = new PopupMenu("Select Flight Type", Coordinate.Null, loc, this);

            foreach (var optionName in FlightPlan.FiledPlan.Options.FlightTypeOptions)
                _AddFlightTypeMenuOption(menu, optionName);

            menu.Show();
        }

        /// <summary>
        /// The first character of the option text is the code stored in the plan, and the item is
        /// checked when it equals the plan's flight type.
        /// </summary>
        private void _AddFlightTypeMenuOption(PopupMenu menu, string optionName)
        {
            var typeCode = optionName[0];
            var isChecked = (optionName[0] == FFP.FlightType);
            menu.AddItem(optionName, RadioImage(isChecked), typeCode, _SelectFlightTypeOption);
        }

        void _SelectSpecialHandling(Point loc)
        {
            var menu = new PopupMenu("Select Special Handling", Coordinate.Null, loc, this);

            foreach (var optionName in FlightPlan.FiledPlan.Options.SpecialHandlingOptions)
                _AddSpecialHandlingMenuOption(menu, optionName);

            menu.Show();
        }

        /// <summary>
        /// The code is the text before the first space, so each option name must contain a space or
        /// Substring throws. NONE is a radio item, checked when no handling is selected; the others
        /// are check items whose selection toggles.
        /// </summary>
        private void _AddSpecialHandlingMenuOption(PopupMenu menu, string optionName)
        {
            var code = optionName.Substring(0, optionName.IndexOf(' '));
            var isChecked = FFP.IsSpecialHandlingSelected(code);
            var isNone = code == "NONE";
            if (isNone)
            {
                isChecked = FFP.SpecialHandlingList.Count == 0;
                optionName = "<No Special Handling>";
            }

            var img = (isNone ? menu.RadioImage(isChecked) : menu.CheckImage(isChecked));
            menu.AddItem(optionName, img, code, _SelectSpecialHandlingOption);
            if (code == "NONE")
                menu.HighlightLastItem();
        }

        private void _SelectSpecialHandlingOption(Coordinate coord, System.Drawing.Point mouseLoc, string code)
        {
            FFP.ToggleSpecialHandling(code);
            _RefreshForm();
        }

        private void _SelectFlightTypeOption(Coordinate coord, System.Drawing.Point mouseLoc, char code)
        {
            FFP.FlightType = code;
            _RefreshForm();
        }

        /// <summary>
        /// Copies the current profile into the plan after the profile editor or selector finishes,
        /// then rebinds.
        /// </summary>
        private void _OnProfileEdited()
        {
            FlightPlan.FiledPlan.Aircraft.ApplyAircraftProfile(FFP, AircraftProfile.Current);
            _RefreshForm();
        }

        /// <summary>
        /// After the keyboard's Done key, rebinds and scrolls to the bottom of the panel.
        /// </summary>
        private void _keyboardControl_OnDoneKey(Keyboard keyboard)
        {
            _RefreshForm();
            MainScrollPanel.ScrollY = MainScrollPanel.Scrollbar.MaxValue;
        }

        public static string RadioImage(bool value)
        {
            return Constants.ImagesDir + (value ? "Radio_Selected.png" : "Radio_UnSelected.png");
        }

        /// <summary>
        /// Saving runs on every close path, including the title bar, not only through the Done
        /// button.
        /// </summary>
        protected override void _OnClosing()
        {
            base._OnClosing();
            SaveFormData();
        }

        /// <summary>
        /// Validates the current aircraft profile and the plan, saves all profiles, and records the
        /// current profile's name in settings before saving them.
        /// </summary>
        private void SaveFormData()
        {
            Profile.Validate();
            FFP.Validate();
            AircraftProfile.SaveProfiles();

            CurrentState.Settings.AircraftProfileName = Profile.Name;

            CurrentState.Settings.Save();
        }

        /// <summary>
        /// Parses only when the text differs from the current speed formatted in display units,
        /// then stores the value converted back to knots. In Miles mode, 100 knots shows as 115;
        /// typing 120 stores 120 / 1.15077945 = 104.27, rounded to 104.
        /// </summary>
        private void _OnModifySpeed(iControl ctrl, bool isComplete)
        {
            var conversion = _GetCruiseSpeedConversionFactor();
            var currUnits = (int)Math.Round(Profile.CruiseSpeedKnots * conversion);
            var newStr = _GetCruiseSpeedText(currUnits);
            if (newStr != ctrl.Text)
            {
                Utilities.TryParse(ctrl.Text.Trim(), ref currUnits);
                Profile.CruiseSpeedKnots = (int)Math.Round(currUnits / conversion);
            }
        }

        /// <summary>
        /// Knots to display units: 1.0 for nautical miles, 1.15077945 statute miles per nautical
        /// mile for Miles, and the kilometre factor for any other mode.
        /// </summary>
        private double _GetCruiseSpeedConversionFactor()
        {
            var factor = 1.0;
            if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.NauticalMiles)
                factor = 1.0;
            else if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
                factor = 1.15077945;
            else
                factor = Utilities.Geo.KilometerPerNautical;
            return factor;
        }

        /// <summary>
        /// Registers this form as ActiveInstance before the base show logic runs.
        /// </summary>
        protected override bool _OnShowing()
        {
            ActiveInstance = this;

            FFP?.ClearFilenameBase("FPFF.Showing");

            return base._OnShowing();
        }

        protected override void Dispose(bool disposing)
        {
            if (ActiveInstance == this)
                ActiveInstance = null;

            base.Dispose(disposing);
        }

        protected override void _OnShown()
        {
            base._OnShown();
            _RefreshForm();
        }

        /// <summary>
        /// Rebinding on every paint keeps the time-until and status rows current while the form
        /// stays open, at the cost of a full bind per paint.
        /// </summary>
        protected override void _OnWindowsPainting()
        {
            _RefreshForm();
            base._OnWindowsPainting();
        }

        /// <summary>
        /// Updates the departure-derived rows first, then rebinds all fields and buttons, then
        /// redraws the panels.
        /// </summary>
        protected void _RefreshForm()
        {
            _OnDepartureTimeSetLocal(FFP.DepartureTimeLocal);
            BindFormData();
            DrawnPanel.Draw("_DrawForm");
            MainScrollPanel.Draw("_DrawForm");
            Refresh();
        }

        /// <summary>
        /// Without a description row, type and colour are folded into the tail number text, or a
        /// prompt is shown when the plan has no aircraft ID. The airspeed is shown in display
        /// units. For an active plan the tail number and profile button are disabled.
        /// </summary>
        private void BindAircraftProfile()
        {
            if (TxtAircraftDescription == null)
            {
                if (string.IsNullOrEmpty(FFP.AircraftID))
                    TxtAircraftID.Text = "<BLANK - Must Create Aircraft Profile>";
                else
                    TxtAircraftID.Text = FFP.AircraftID + " (" + FFP.AircraftType + ", " + FFP.AircraftColor + ")";
            }
            else
            {
                TxtAircraftID.Text = FFP.AircraftID;
                TxtAircraftDescription.Text = FFP.AircraftType + ", " + FFP.AircraftColor;
            }
            
            FlightPlan.FiledPlan.Options.SpecialEquip_BindTextBox(FFP.SpecialEquip, FFP.SpecialEquip_PBN, out var txtVal, out var txtUnits);
            TxtSpecialEquip.Text = txtVal;
            TxtSpecialEquip.DisplayUnits = txtUnits;

            FlightPlan.FiledPlan.Options.Surveillance_BindTextBox(FFP.SurveilEquip, out txtVal, out txtUnits);
            TxtSurveilEquip.Text = txtVal;
            TxtSurveilEquip.DisplayUnits = txtUnits;

            if (TxtWakeTurb != null)
                TxtWakeTurb.Text = FFP.WakeTurbulence;

            var cruiseSpeedConv = AircraftProfile.GetCruiseSpeedConversionFactor();
            var cruiseSpeed = (int)Math.Round(FFP.AirspeedKnots * cruiseSpeedConv);
            TxtAirspeed.Text = cruiseSpeed.ToString();

            if (FFP.IsActive)
            {
                if (BtnSelectAircraftProfile != null)
                {
                    TxtAircraftID.Enabled = false;
                    BtnSelectAircraftProfile.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Builds the status text from the state name plus a suffix: an IFR Filed plan past its
        /// amend window reads Firm, or Expired when past arrival expiration and not active; other
        /// plans get Changed and/or Expired. The background checks, in order: Opened gray, expired
        /// red, changed orange, Filed blue, Activated green, anything else red.
        /// </summary>
        private void _UpdateStatus()
        {
            var isExpired = FFP.State == FlightPlan.FiledPlanState.Filed && FFP.IsBeyondArrivalTimeExpiration;
            var needsAmend = false;

            var status = GetStateStr();

            if (FFP.IsIFR && FFP.State == FlightPlan.FiledPlanState.Filed && FFP.IsTooLateForAmends)
            {
                if (FFP.IsBeyondArrivalTimeExpiration_AndNotActive)
                    status += " (Expired)";
                else
                    status += " (Firm)";
            }
            else
            {
                if (FFP.IsAmendNeeded())
                {
                    needsAmend = true;
                    status += " (Changed)";
                }
                if (isExpired)
                    status += " (Expired)";
            }

            TxtStatus.Text = status;

            TxtStatus.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;

            if (FFP.State == FlightPlan.FiledPlanState.Opened)
                TxtStatus.BackgroundBrush = iBrushes.Gray_Darker2;
            else if (isExpired)
                TxtStatus.BackgroundBrush = iBrushes.Red_Dark;
            else if (needsAmend)
                TxtStatus.BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Orange_Dark : iBrushes.Orange;
            else if (FFP.State == FlightPlan.FiledPlanState.Filed)
                TxtStatus.BackgroundBrush = iBrushes.Blue_Dark;
            else if (FFP.State == FlightPlan.FiledPlanState.Activated)
                TxtStatus.BackgroundBrush = iBrushes.Green;
            else
                TxtStatus.BackgroundBrush = iBrushes.Red_Dark;

            // To mark exactly which fields changed, the saved record is loaded and four fields
            // compared, with only the differing boxes turned orange. If loading fails, all four
            // revert to normal colours.
            if (needsAmend)
            {
                var origFFP = FlightPlan.FiledPlan.Storage.LoadRecord("FPFF.UpdateStatus.Changed", FFP.Filepath);
                if (origFFP == null)
                {
                    Log.CodingError("FPFF.UpdateStatus() - failed to load Unchanged Plan: {0}", FFP);
                    needsAmend = false;
                }
                else
                {
                    _SetTBColors(TxtDepartureTime, FFP.DepartureTimeUTC != origFFP.DepartureTimeUTC);
                    _SetTBColors(TxtAirspeed, (FFP.AirspeedKnots != origFFP.AirspeedKnots));
                    _SetTBColors(TxtRoute, (FFP.Route != origFFP.Route));
                    _SetTBColors(TxtCruiseAltitude, (FFP.CruiseAltitudeFeet != origFFP.CruiseAltitudeFeet));
                }
            }

            if (!needsAmend)
            {
                _SetTBColors(TxtDepartureTime, false);
                _SetTBColors(TxtAirspeed, false);
                _SetTBColors(TxtRoute, false);
                _SetTBColors(TxtCruiseAltitude, false);
            }
        }

        private string GetStateStr()
        {
            return ToUppercase(FlightPlan.FiledPlan.Naming.GetFilenameStateSuffix(FFP.State));
        }

        private string ToUppercase(string str)
        {
            return str.ToUpperInvariant();
        }

        /// <summary>
        /// Full bind of every row from FFP, run on each refresh. Filing locks the plan-type rows,
        /// activation locks the departure point, and the bottom buttons are rebuilt so they follow
        /// state changes.
        /// </summary>
        protected override void OnBindFormData()
        {
            FFP.Validate();

            BindAircraftProfile();

            _UpdateStatus();

            // The title reads '[STATE] - departure to destination', with Firm or Expired appended
            // under the same rule as the status row.
            _titleBar.Text = $"[{GetStateStr()}] - {FFP.DeparturePoint} to {FFP.Destination}";

            if (FFP.State == FlightPlan.FiledPlanState.Filed && FFP.IsTooLateForAmends)
            {
                if (FFP.IsBeyondArrivalTimeExpiration_AndNotActive)
                    _titleBar.Text += " <Expired>";
                else
                    _titleBar.Text += " <Firm>";
            }

            var type = FFP.Type.ToString();
            TxtPlanType.Text = type;

            TxtFlightType.Text = FlightPlan.FiledPlan.Options.GetFlightTypeDescription(FFP.FlightType);
            TxtSpecialHandling.Text = FFP.SpecialHandling;
            if (FFP.WasFiled)
            {
                TxtPlanType.Enabled = false;
                TxtFlightType.Enabled = false;
                TxtSpecialHandling.Enabled = false;
            }

            TxtDepartureTime.Enabled = FFP.CanEditDepartureTime();
            if (TxtTimeUntilDeparture != null)
            {
                var timeUntilDepart = FFP.GetTimeTilDeparture();
                TxtTimeUntilDeparture.Text = GetDisplayDurationFormat((long)timeUntilDepart.TotalMilliseconds);
            }

            TxtDeparturePoint.Text = FFP.DeparturePoint;
            if (FFP.IsActive)
            {
                TxtDeparturePoint.Enabled = false;
            }

            // Re-running the airport handlers with the bound text refreshes the airport name units
            // and writes the trimmed code back into the plan.
            _HandleEditAirportCode_Departure(TxtDeparturePoint, true);

            TxtCruiseAltitude.Text = FFP.CruiseAltitudeFeet.ToString();

            TxtDestination.Text = FFP.Destination;
            _HandleEditAirportCode_Destination(TxtDestination, true);

            TxtFlightDuration.Text = GetDisplayDurationFormat(FFP.FlightDurationMsec);
            TxtEstimatedArrivalTime.Text = GetFormattedDisplayTime(FFP.GetArrivateTimeUTC().ToLocalTime());

            // Spaces in the stored route become ', ' and one trailing separator is trimmed: 'X Y '
            // becomes 'X, Y, ', then 'X, Y'.
            TxtRoute.Text = FFP.Route != null ? FFP.Route.Replace(" ", ", ") : "";
            if (TxtRoute.Text.EndsWith(", "))
                TxtRoute.Text = TxtRoute.Text.Substring(0, TxtRoute.Text.Length - 2);

            TxtFlightDuration.Text = GetDisplayDurationFormat(FFP.FlightDurationMsec);

            TxtRemarks.Text = FFP.Remarks;

            TxtFuelOnBoard.Text = GetDisplayDurationFormat(FFP.FuelOnBoardMsec);

            TxtAlternateAirport1.Text = FFP.AlternateAirport1;
            _HandleEditAirportCode_Airport1(TxtAlternateAirport1, true);

            TxtAlternateAirport2.Text = FFP.AlternateAirport2;
            _HandleEditAirportCode_Airport2(TxtAlternateAirport2, true);

            TxtPilotAccountName.Text = FFP.PilotAccountName;
            TxtPilotAccountName.Enabled = !FFP.WasFiled;
            TxtPilotName.Text = FFP.PilotName;
            TxtPilotAddress.Text = FFP.PilotAddress;
            TxtPilotPhoneNumber.Text = FFP.PilotPhoneNumber;
            TxtPilotHomeBase.Text = FFP.PilotHomeBase;
            _HandleEditAirportCode_PilotHomeBase(TxtPilotHomeBase, true);

            TxtNumberAboard.Text = FFP.NumberAboard.ToString();

            _ConfigureBottomButtons();

            base.OnBindFormData();
        }

        private string _GetCruiseSpeedText(int speedUnits)
        {
            return speedUnits.ToString("#0");
        }

        /// <summary>
        /// Fonts and brushes are static, shared by every instance and created once.
        /// </summary>
        static iFont s_LabelFont = iFonts.Tahoma14;
        static iFont s_LabelFont_Mandatory = iFonts.Tahoma14Underlined;
        static iFont s_ValueFont = iFonts.Tahoma14Bold;
        static iFont s_ValueFont_Disabled = iFonts.Tahoma14;
        static iBrush s_EnabledBrush = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darkest));
        static iBrush s_ChangedBrush = iBrush.Create(new iColor(iColors.Orange_Lighter, iColors.Orange_Darker));
        static iBrush s_EnabledFocusedBrush = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Black));
        static iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);

        /// <summary>
        /// At most two actions get their own bottom buttons; narrow screens under 550 pixels show
        /// only one of them.
        /// </summary>
        const int MAX_HIGHLIGHTED_BUTTONS = 2;

        private List<iControl> _visBtnList = new List<iControl>();
        private iButton[] _btnsHighlighted = new iButton[MAX_HIGHLIGHTED_BUTTONS];

        /// <summary>
        /// Row height scales with the font size factor (38 pixels at factor 1), with 5 pixels
        /// between rows.
        /// </summary>
        int _rowHeight = (int)Math.Round(38 * iFonts.FontSizeFactor), _rowSpace = 5;
        private bool _isEditEnabled = true;
        /// <summary>
        /// Screens wider than 740 pixels fold the aircraft description into the tail number row.
        /// </summary>
        private bool _isWideScreen = Constants.Width > 740;

        iButton _btnOptions;
        iButton _btnClose;

        private List<iControl> _linkedLabels = new List<iControl>();

        private iTextBox _lastFocusTextBox;
        public iTextBox TxtStatus;
        public iTextBox TxtPlanType;
        public iTextBox TxtFlightType;
        public iTextBox TxtSpecialHandling;
        public iTextBox TxtAircraftID;
        public iButton BtnSelectAircraftProfile;
        public iTextBox TxtAircraftDescription;
        public iTextBox TxtSpecialEquip;
        public iTextBox TxtSurveilEquip;
        public iTextBox TxtWakeTurb;
        public iTextBox TxtAirspeed;
        public iTextBox TxtDeparturePoint;
        public iTextBox TxtDepartureTime;
        public iTextBox TxtTimeUntilDeparture;
        public iTextBox TxtCruiseAltitude;
        public iTextBox TxtRoute;
        public iTextBox TxtDestination;
        public iTextBox TxtFlightDuration;
        public iTextBox TxtEstimatedArrivalTime;
        public iTextBox TxtRemarks;
        public iTextBox TxtFuelOnBoard;
        public iTextBox TxtAlternateAirport1;
        public iTextBox TxtAlternateAirport2;
        public iTextBox TxtPilotAccountName;
        public iTextBox TxtPilotName;
        public iTextBox TxtPilotPhoneNumber;
        public iTextBox TxtPilotAddress;
        public iTextBox TxtPilotHomeBase;
        public iTextBox TxtNumberAboard;
        public iButton BtnAmendOrActivate;
        iPanel _panel;
        iTextBox _firstTextBox;
        iTextBox _prevTextBox;

        /// <summary>
        /// Always the app's current aircraft profile, so profile edits made elsewhere are seen
        /// immediately.
        /// </summary>
        public AircraftProfile Profile
        {
            get
            {
                return AircraftProfile.Current;
            }
        }

        /// <summary>
        /// Replaced by _optionSelected_UndoChanges with the record reloaded from disk, so code
        /// should re-read FFP rather than keep a reference across actions.
        /// </summary>
        public FlightPlan.FiledPlan FFP { get; private set; }

        /// <summary>
        /// May be null when the plan had no sufficiently similar associated flight plan.
        /// </summary>
        public FlightPlan FP { get; private set; }
    }
}
