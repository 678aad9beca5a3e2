/*
 * Provides a movable dialog shown over the map for editing the active instrument layout: dragging
 * instruments, cycling their size and color, adding and deleting them, opening their options,
 * resetting or deleting the layout, and saving or cancelling. While it is showing, it turns on
 * instrument config mode and freezes the map. It also subscribes to the shared MapControl mouse
 * events so that touches on any instrument drive selection and dragging. Edits go straight into
 * the InstrumentInfos list of the active group in CurrentState.InstrumentSettings. BindForm
 * rebuilds the on-map instrument controls from that list, and _DrawForm refreshes the title and
 * button states from the current selection. Save writes the settings or branches into creating a
 * new group, Cancel reloads the settings, and closing clears the mode flags and unsubscribes the
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.MapControls;

namespace lorriRo.Forms
{
    /// <summary>
    /// this is our instrument configuration form, it allows the user to customize the instruments' position on the screen.
    /// </summary>
    internal class CustomizeInstrumentsForm : iForm
    {
        // Controls
        iButton BtnToggleSize;
        /// <summary>
        /// Kept as fields because _DrawForm enables or disables them from the current selection;
        /// the Select Layout and Add buttons are always enabled and are not kept.
        /// </summary>
        iButton BtnToggleColor;
        iButton BtnInstrOptions;
        iButton BtnRemoveInstrument;
        iButton BtnHelp;


        /// <summary>
        /// Instrument type passed to the constructor; when not null it is added automatically one
        /// tick after the form is first shown.
        /// </summary>
        InstrumentType? _autoAdd;

        /// <summary>
        /// Distance from the pointer to the selected instrument's top-left corner, captured on
        /// mouse down, so the grab point stays under the finger while dragging.
        /// </summary>
        private Point _mouseDownOffset = new Point();
        /// <summary>
        /// True between a mouse down in config mode and the next mouse up; HandleMouseMove only
        /// drags while this is set.
        /// </summary>
        private bool _mouseIsDown = false;

        /// <summary>
        /// The form currently showing, assigned in _OnShowing and cleared in _OnClosing only if it
        /// still refers to the closing form.
        /// </summary>
        public static CustomizeInstrumentsForm Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Subscribes once per process, so a layout switch made from outside this dialog (for
        /// example through the Select Layout menu) rebinds whichever instance is open.
        /// </summary>
        static CustomizeInstrumentsForm()
        {
            AppLogic.SelectedInstrumentGroupChanged += _HandleActiveGroupChanged;
        }

        private static void _HandleActiveGroupChanged(int newGroupNum)
        {
            // Ignored when no instance exists or the instance is hidden, because BindForm would
            // otherwise rebuild instruments outside config mode.
            if (Instance == null || !Instance.Visible)
                return;

            Instance.BindForm();
        }

        public CustomizeInstrumentsForm(InstrumentType? autoAdd)
            : base(CurrentState.AppForm, false)
        {
            _autoAdd = autoAdd;
            OnConstruct();
        }

        public static Action OnNextFormClosed;

        bool _hasBeenShown = false;

        void OnConstruct()
        {
            // Dialog size depends on layout: 240 x 264 in compact layout, 408 x 322 otherwise.
            int _buttonHeight = Constants.IsCompactLayout ? 264 : 322;
            int _buttonWidth = Constants.IsCompactLayout ? 240 : 408;

            var size = new Size(_buttonWidth, _buttonHeight);
            var msgBoxSize = Owner != null ? Owner.Size : new Size(Constants.Width, Constants.Height);
            const int bottomPad = 72;
            // Gap kept below the dialog: 72 pixels normally, reduced to 10 on screens narrower
            // than 700 pixels.
            int minPadForTouch = Constants.Width < 700 ? 10 : bottomPad;

            // The vertical position uses msgBoxSize.Height, which falls back to the screen size
            // when there is no Owner.
            var loc = new Point((msgBoxSize.Width - size.Width) / 2, msgBoxSize.Height - size.Height - minPadForTouch);

            // Uses the provisional size; the frame is re-set below once the real button stack
            // height is known.
            ConfigureMoveableDialog(loc.X, loc.Y, _buttonWidth, _buttonHeight, "Instrument Setup");

            int xpad1 = 9;
            // Two columns of buttons: with the non-compact width of 190, the second column starts
            // at 9 + 190 + 10 = 209.
            int btnWidth = Constants.IsCompactLayout ? 106 : 190;
            int xpad2 = xpad1 + btnWidth + 10;
            int y = _titleBar.Bottom + 5;
            int btnHeight = iButton.StandardHeight + (Constants.IsCompactLayout ? 5 : 7);

            // Gray backing panel starts 5 pixels above the first row and is tall enough for
            // exactly three button rows.
            var layoutPanel = AddControl(new iPanel(new Rectangle(1, y - 5, Width - 3, 5 + 3 * btnHeight), iBrushes.Gray));
            layoutPanel.BorderPen = DrawnPanel.BorderPen;

            BtnInstrOptions = AddButton("Instrument\nOptions", xpad1, y, btnWidth, BtnInstrOptions_Click);
            AddButton("Select\nLayout", xpad2, y, btnWidth, BtnSelectGroup_Click);
            y += btnHeight;
            BtnToggleSize = AddButton("Toggle\nSize", xpad1, y, btnWidth, BtnChangeSize_Click);
            BtnRemoveInstrument = AddButton("Delete\nInstrument", xpad2, y, btnWidth, BtnRemove_Click);
            y += btnHeight;
            BtnToggleColor = AddButton("Toggle\nColor", xpad1, y, btnWidth, BtnChangeColor_Click);
            AddButton("Add\nInstrument", xpad2, y, btnWidth, BtnAdd_Click);

            y += btnHeight;
            y += 5;

            // Bottom row uses narrower buttons laid out at xpad1 + n * (btnWidth + 10); with width
            // 123 that places Help, Save and Cancel at x = 9, 142 and 275.
            btnWidth = Constants.IsCompactLayout ? 67 : 123;
            BtnHelp = AddButton("Help", xpad1, y, btnWidth, BtnHelp_Click);
            var btnSave = AddButton("Save", xpad1 + btnWidth + 10, y, btnWidth, BtnSave_Click);
            btnSave.Highlighted = true;
            var btnCancel = AddButton("Cancel", xpad1 + 2 * (btnWidth + 10), y, btnWidth, BtnCancel_Click);

            iControl.SetFontDependencies(BtnHelp, btnSave, btnCancel);

            // The final height is the bottom of the Cancel button plus 5, so the dialog shrinks to
            // fit its contents.
            y = btnCancel.Bottom + 5;

            // The final top is anchored to the screen height minus the same bottom gap used above,
            // so the dialog sits near the bottom edge.
            int top = Constants.Height - y - minPadForTouch;

            SetFrame(Left, top, Width, y);

            _OnConstruct();
        }

        // ReSharper disable once UnusedMember.Local - false positive
        InstrumentControl _selectedInstrument { get { return InstrumentControl.SelectedInstrument; }}

        /// <summary>
        /// Entering config mode freezes the map, pulls instruments back on screen, saves the
        /// settings, rebuilds the instruments and clears the selection, in that order.
        /// </summary>
        protected override bool _OnShowing()
        {
            UI.Instance.HideContextOptions();

            Instance = this;

            try
            {
                CurrentState.InstConfigMode = true;
                CurrentState.AviationMap.FreezeMap = true;

                // if they loaded in landscape mode, then moved to portrait mode -- the instruments may wind up off the map.
                var infos = ActiveLayout.InstrumentInfos;

                // Instrument coordinates are clamped into 0..(screen size - 12); for example, on a
                // 480-wide screen an X of 700 saved in another orientation becomes 468.
                int maxWidth = Constants.Width - 12;
                int maxHeight = Constants.Height - 12;

                foreach (var instrumentInfo in infos)
                {
                    instrumentInfo.X = MathUtil.Clamp(instrumentInfo.X, 0, maxWidth);
                    instrumentInfo.Y = MathUtil.Clamp(instrumentInfo.Y, 0, maxHeight);
                }

                // The clamped positions are saved at once, before any user edit, so they persist
                // even if the user cancels.
                ActiveSettings.Save();

                BindForm();
                SelectInstrument(null);

            }
            catch (Exception eb)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", eb);
            }

            // Mouse handlers are attached after the try block, so dragging works even if the setup
            // above logged an exception; they are detached in _OnClosing.
            MapControl.AnyMouseDown += HandleMouseDown;
            MapControl.AnyMouseUp += HandleMouseUp;
            MapControl.AnyMouseMove += HandleMouseMove;

            return base._OnShowing();
        }

        protected override void _OnShown()
        {
            base._OnShown();

            _hasBeenShown = true;
            // Adding is deferred to the next tick so it runs after the show sequence finishes and
            // the form's location is final, which _OnAddInstrument uses to keep the new instrument
            // clear of the dialog.
            if (_autoAdd != null)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    _AddInstrument(new InstrumentInfo(_autoAdd.Value, 0, 0));
                });
            }

            CurrentState.App.SetupInstruments(null, CurrentState.AviationMap.IsInstrumentsMode, "EnteringCustomizationMode");
        }

        private void SelectInstrument(MapControl inst)
        {
            // Only InstrumentControl instances can be selected; any other MapControl, or null,
            // leaves nothing selected.
            InstrumentControl.SelectedInstrument = inst as InstrumentControl;
            if (inst != null)
                inst.BringToFront();
        }

        private void BindForm()
        {
            // If the stored group index is past the end of the list, it falls back to group 0
            // before anything reads ActiveLayout, which would otherwise index out of range.
            if (ActiveLayoutIndex > ActiveSettings.InstrumentGroups.Count - 1)
            {
                // they must have switched device orientation and the old group# doesn't apply anymore.
                CurrentState.PersistentState.ActiveInstrumentGroup = 0;
            }

            int unused = ActiveLayout.InstrumentInfos.Count;

            // The selection is cleared before rebuilding, because SetupInstruments recreates the
            // controls and the old selected control would no longer be on the map.
            InstrumentControl.SelectedInstrument = null;
            CurrentState.App.SetupInstruments(null, false, "CustInstr.BindForm");

            _DrawForm();
        }

        /// <summary>
        /// Static accessors over CurrentState; ActiveLayout is read live each time, so changing
        /// ActiveInstrumentGroup or replacing ActiveSettings changes what every later call edits.
        /// </summary>
        private static bool IsPanelMode { get { return CurrentState.AviationMap.IsInstrumentPanelMode; } }
        private static InstrumentSettings ActiveSettings { get { return CurrentState.InstrumentSettings; } set { CurrentState.InstrumentSettings = value; } }
        public static InstrumentGroup ActiveLayout { get { return ActiveSettings.InstrumentGroups[ActiveLayoutIndex]; } }
        private static int ActiveLayoutIndex { get { return CurrentState.PersistentState.ActiveInstrumentGroup; } }

        /// <summary>
        /// Matches by name against the default settings; returns null when the active layout is a
        /// custom one with no default of the same name.
        /// </summary>
        private InstrumentGroup GetAssociatedDefaultGroup()
        {
            var defSettings = InstrumentSettings.GetDefault();
            return defSettings.GetGroup(ActiveLayout.Name);
        }

        internal bool IsModifiedDefaultGroup()
        {
            // True only when a default with the same name exists and the active layout differs
            // from it; custom layouts and unchanged defaults both give false.
            var defGroup = GetAssociatedDefaultGroup();
            if (defGroup != null && !ActiveLayout.IsEquivalentTo(defGroup))
            {
                return true;
            }
            return false;
        }

        private void _DrawForm()
        {
            string activeLayoutName = ActiveLayout.Name;

            // Generate the message box title
            _titleBar.Text = "Customize Layout: " + activeLayoutName;

            // Remove is enabled for any selection; Toggle Color also needs CanChangeColor, and
            // Toggle Size needs a MaxSize above zero.
            var selectedInstr = InstrumentControl.SelectedInstrument != null;
            BtnRemoveInstrument.Enabled = selectedInstr;
            BtnToggleColor.Enabled = selectedInstr && (InstrumentControl.SelectedInstrument.CanChangeColor);
            BtnToggleSize.Enabled = selectedInstr && (InstrumentControl.SelectedInstrument.MaxSize > 0);

            // The Options button is both enabled and highlighted only when the selected instrument
            // supplies a ShowOptions callback.
            var hasOptions = _selectedInstrument != null && _selectedInstrument.ShowOptions != null;
            BtnInstrOptions.Enabled = hasOptions;
            BtnInstrOptions.Highlighted = hasOptions;

            DrawnPanel.Draw("BindForm");
        }

        /// <summary>
        /// Called for a press on any MapControl while subscribed; it does nothing unless config
        /// mode is on.
        /// </summary>
        public void HandleMouseDown(MapControl inst, Point mousePos)
        {
            try
            {
                if (CurrentState.InstConfigMode)
                {
                    _mouseIsDown = true;
                    SelectInstrument(inst);

                    // make the instrument come to the forefront
                    inst.BringToFront();

                    if (_selectedInstrument != null)
                    {
                        // Moves the selected instrument's info to the end of the layout list, so
                        // the list order follows the bring-to-front on screen.
                        var infos = ActiveLayout.InstrumentInfos;
                        infos.Remove(_selectedInstrument.Info);
                        infos.Add(_selectedInstrument.Info);

                        // Uses the platform pointer position rather than the mousePos argument,
                        // matching HandleMouseMove, which also reads the platform pointer.
                        _mouseDownOffset = new Point(_selectedInstrument.Location.X - Platform.Instance.MousePosition.X, _selectedInstrument.Location.Y - Platform.Instance.MousePosition.Y);
                    }

                    _DrawForm();
                }
            }
            catch (Exception eb)
            {
                Log.Exceptions.Log("Instrument:HandleMouseDown", eb);
            }
        }

        public void HandleMouseMove(MapControl inst, Point mousePos)
        {
            try
            {
                if (_mouseIsDown)
                {
                    int x = Platform.Instance.MousePosition.X + _mouseDownOffset.X;
                    int y = Platform.Instance.MousePosition.Y + _mouseDownOffset.Y;

                    // Y snaps to the nearest multiple of 5: 123 * 0.2 = 24.6, which rounds to 25,
                    // giving 125. A tie cannot occur, because an integer times 0.2 never ends in
                    // .5.
                    y = Convert.ToInt32(Math.Round((y * 0.2)) * 5);
                    // Signed distance between the instrument's center and the screen's horizontal
                    // center.
                    int centerDistX = (x + (inst.Size.Width >> 1)) - (Constants.Width >> 1);
                    // Within 1 pixel of center, X snaps exactly to center. For example, with an
                    // 800-wide screen, a 100-wide instrument and x = 351, the distance is 1 and x
                    // becomes 350. Otherwise X snaps to a multiple of 5 like Y.
                    if (Math.Abs(centerDistX) <= 1)
                        x = x - centerDistX;
                    else x = Convert.ToInt32(Math.Round(x * 0.2) * 5);

                    // Only when the instrument lies right of screen center does it look for a
                    // neighbor whose left edge is within 2 pixels of this instrument's right edge
                    // and whose vertical span contains y. If one is found, x is set so the two
                    // edges touch exactly, and the first such neighbor wins.
                    if (x > (Constants.Width >> 1))
                    {
                        int rightSide = x + inst.Size.Width;
                        foreach (var dstr in CurrentState.ActiveInstruments)
                        {
                            if (dstr == inst) continue;
                            if (Math.Abs(dstr.Location.X - rightSide) <= 2)
                            {
                                // ReSharper disable once PossibleLossOfFraction
                                if (y >= dstr.Location.Y)
                                    //ReSharper disable once PossibleLossOfFraction
                                    if (y < dstr.Location.Y + dstr.Size.Height)
                                    {
                                        x = dstr.Location.X - inst.Size.Width;
                                        break;
                                    }
                            }
                        }
                    }

                    PositionInstrument(inst, x, y);
                }
            }
            catch (Exception eb)
            {
                Log.Exceptions.Log("Instrument:HandleMouseMove", eb);
            }
        }

        public void PositionInstrument(MapControl inst, int x, int y)
        {
            PositionInstrument(inst, x, y, false);
        }
        public void PositionInstrument(MapControl inst, int x, int y, bool forced)
        {
            // Unless forced, nothing happens when no instrument is selected or the position has
            // not changed. The move always applies to the selected instrument, whichever control
            // is passed in.
            if (!forced && _selectedInstrument == null)
                return;

            if (!forced && x == _selectedInstrument.Location.X && y == _selectedInstrument.Location.Y)
                return;
            _selectedInstrument.Location = new Point(x, y);
            // After clamping, the possibly adjusted location, not the requested x and y, is copied
            // into Info, so the stored layout matches what is drawn.
            _selectedInstrument.ClampToValidPosition();
            // Moving the instrument clears ClickInConfigExpiration.
            _selectedInstrument.ClickInConfigExpiration = Time.Null;
            _selectedInstrument.Info.X = _selectedInstrument.Location.X;
            _selectedInstrument.Info.Y = _selectedInstrument.Location.Y;
            _selectedInstrument.OnMoved();
        }

        public void HandleMouseUp(MapControl inst, Point mousePos)
        {
            // The drag flag is cleared outside the try block, so a failure below cannot leave the
            // form dragging on later moves.
            _mouseIsDown = false;
            try
            {
                if (_selectedInstrument != null)
                {
                    // Copies the final on-screen position into the layout info, as
                    // PositionInstrument already does during the drag.
                    _selectedInstrument.Info.X = _selectedInstrument.Location.X;
                    _selectedInstrument.Info.Y = _selectedInstrument.Location.Y;
                }
            }
            catch (Exception eb)
            {
                Log.Exceptions.Log("Instrument:HandleMouseUp", eb);
            }

            CurrentState.AviationMap.SetMapChanged("CustInstr.HandleMouseUp");

        }

        private void CreateNewGroup()
        {
            // allow the user to save a new group
            string nameStr = KeyboardForm.GetInput(this, "Enter a name for this Instrument Group", "Save", "Custom " + (ActiveSettings.InstrumentGroups.Count - 2));

            Log.Info("Saving Custom Instrument Layout as new Name: {0}, #{1}", nameStr, ActiveSettings.InstrumentGroups.Count);

            if (!String.IsNullOrEmpty(nameStr))
            {
                // we see if they already have this name
                var existingGroup = ActiveSettings.GetGroup(nameStr);
                // Duplicate names are rejected with a message and nothing is saved; the dialog
                // stays open.
                if (existingGroup != null)
                {
                    iMessageBox.ShowModal(this, "A Layout named '" + existingGroup.Name + "' already exists.  Changes were not saved.", "Layout Name Conflict", iMessageBox.Buttons.OK);
                    return;
                }
                // The instrument list is taken from the layout being edited before ActiveSettings
                // is replaced by a fresh Load, so the new group carries the edited positions.
                var instInfos = ActiveLayout.InstrumentInfos;
                var gr = new InstrumentGroup { InstrumentInfos = instInfos, Name = nameStr };

                ActiveSettings = InstrumentSettings.Load();
                ActiveSettings.InstrumentGroups.Add(gr);
                // The new group is appended last, so its index is Count - 1. It becomes active
                // before saving and rebinding, so BindForm rebuilds from it.
                CurrentState.PersistentState.ActiveInstrumentGroup = ActiveSettings.InstrumentGroups.Count - 1;
                ActiveSettings.Save();
                BindForm();

                Log.Info("Custom Instrument Layout SAVED as new Name: {0}, #{1}", nameStr, ActiveSettings.InstrumentGroups.Count);

                string curMode = (Constants.IsPortraitMode ? "Portrait" : "Landscape");
                string otherMode = (!Constants.IsPortraitMode ? "Portrait" : "Landscape");

                iMessageBox.ShowModal(null, "Please note, this new instrument group will only be visible in '" + curMode + "' mode.\n\nTo also add this new layout for '" + otherMode + "' mode, restart the iFly App in '" + otherMode + "' mode and create this Instrument layout again.", "Instrument Layout Created", iMessageBox.Buttons.OK);



                // The dialog closes only after a successful new-group save; on name conflict or
                // empty input it stays open.
                Close();
            }
        }

        /// <summary>
        /// handles the 'select group' menu item
        /// </summary>
        void BtnSelectGroup_Click(iControl button, Point clickpoint)
        {
            // Opens the layout menu at the current pointer position; if a different group is
            // chosen there, the static handler above rebinds this form.
            InstrumentSettings.SettingsMenu_Instruments(Coordinate.Null, Platform.Instance.MousePosition, null);
        }

        void BtnInstrOptions_Click(iControl button, Point clickpoint)
        {
            if (_selectedInstrument.ShowOptions != null)
            {
                var p = _selectedInstrument.Location;
                // The options are shown just below the selected instrument, at its left edge and
                // bottom.
                p.Y += _selectedInstrument.Size.Height;
                _selectedInstrument.ShowOptions(p);
            }
        }

        /// <summary>
        /// Two cases. If the layout is custom, or is a default that has not been changed, the user
        /// is asked to delete it and the result is saved, with group 0 becoming active. If it is a
        /// changed default, the user is asked to reset it to the default positions. The reset only
        /// replaces the in-memory list and is not saved here.
        /// </summary>
        public void ConfirmResetActiveLayout()
        {
            // restore instruments to default positions
            try
            {
                var settings = ActiveSettings;
                int cnt = ActiveLayoutIndex;
                var group = settings.InstrumentGroups[cnt];
                bool isModified = IsModifiedDefaultGroup();

                if (!isModified)
                {
                    string crlf = Environment.NewLine + Environment.NewLine;
                    // Worded for a custom layout; replaced below when a default of the same name
                    // exists, since that one can be restored from Select Layout.
                    string msg = "Are you sure you want to delete Custom Instrument Layout '" + ActiveLayout.Name + "'?" + crlf + "(Since this layout is a Custom Layout, this operation cannot be undone.)";

                    var association = GetAssociatedDefaultGroup();
                    if (association != null)
                    {
                        msg = "Are you sure you want to remove the Default Instrument Layout '" + ActiveLayout.Name + "'?" + crlf + "(Since this is a Default Layout it can be restored later from the 'Select Layout' option.)";
                    }

                    iMessageBox.HighlightButtonIndex = 1;
                    if (iMessageBox.ShowModal(this, msg, "Delete Active Layout?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                    {
                        ActiveSettings.InstrumentGroups.RemoveAt(cnt);
                        CurrentState.PersistentState.ActiveInstrumentGroup = 0;
                        ActiveSettings.Save();
                    }
                }
                else
                {
                    if (iMessageBox.ShowModal(this, "Reset instrument layout '" + group.Name + "' to the default settings?", "Reset to Default Layout?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                    {
                        InstrumentGroup defGroup = null;
                        var defSettings = InstrumentSettings.GetDefault();
                        defGroup = defSettings.GetGroup(group.Name);

                        if (defGroup == null)
                        {
                            iMessageBox.ShowModal(this, "Error, can't find default settings for Layout '" + group.Name + "'.", "Default Settings not found", iMessageBox.Buttons.OK);
                        }
                        else
                        {
                            // Each default info is cloned, so later edits to the active layout do
                            // not change the default settings object.
                            group.InstrumentInfos = new List<InstrumentInfo>(defGroup.InstrumentInfos.Count);
                            foreach (var dInfo in defGroup.InstrumentInfos)
                            {
                                var instInfo = dInfo.Clone();
                                group.InstrumentInfos.Add(instInfo);
                            }
                        }
                    }
                }
                // Runs after either branch, and even when the user answers No, so the instruments
                // and buttons reflect whatever group is now active.
                BindForm();
            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }

            CurrentState.AviationMap.SetMapChanged("CustInstr.SetDefault");
        }

        /// <summary>
        /// handles the 'toggle size' menu item
        /// </summary>
        void BtnChangeSize_Click(iControl button, Point clickpoint)
        {
            try
            {
                if (_selectedInstrument == null)
                {
                    iMessageBox.ShowModal(this, "Please select an instrument first (simply touch the instrument you wish to modify)", "Instrument not selected", iMessageBox.Buttons.OK);
                    return;
                }

                // Size cycles from 0 to MaxSize and back to 0; with MaxSize 2 the sequence is 0,
                // 1, 2, 0.
                _selectedInstrument.Info.Size++;
                if (_selectedInstrument.Info.Size > _selectedInstrument.MaxSize)
                    _selectedInstrument.Info.Size = 0;

                _selectedInstrument.InitializeControl();

                // Forced positioning reapplies the same coordinates after the control was
                // reinitialised at its new size. This bypasses the unchanged-position check, so
                // the clamp runs for the new dimensions.
                PositionInstrument(_selectedInstrument, _selectedInstrument.Location.X, _selectedInstrument.Location.Y, true);
                _selectedInstrument.IsDirty = true;

                _selectedInstrument.OnResizedInConfigMode();
            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }

            CurrentState.AviationMap.SetMapChanged("CustInstr.ChangeSize");
        }

        /// <summary>
        /// handles the 'toggle color' menu item
        /// </summary>
        void BtnChangeColor_Click(iControl button, Point clickpoint)
        {
            try
            {
                if (_selectedInstrument == null)
                {
                    iMessageBox.ShowModal(this, "Please select an instrument first (simply touch the instrument you wish to modify)", "Instrument not selected", iMessageBox.Buttons.OK);
                    return;
                }

                // Steps to the next InstrumentColor value by its integer value; anything past
                // White wraps back to Auto.
                int colorIndex = Convert.ToInt32(_selectedInstrument.Info.Color) + 1;
                if (colorIndex > (int)InstrumentColor.White)
                {
                    colorIndex = (int)InstrumentColor.Auto;
                }

                _selectedInstrument.Info.Color = (InstrumentColor)colorIndex;
                _selectedInstrument.IsDirty = true;
                // IsDirty is set and the control rebuilt so the new color takes effect on the map.
                _selectedInstrument.InitializeControl();

            }
            catch (Exception ex)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ex);
            }
        }

        /// <summary>
        /// handles the 'remove' menu item
        /// </summary>
        void BtnRemove_Click(iControl button, Point clickpoint)
        {
            try
            {
                if (_selectedInstrument == null)
                {
                    iMessageBox.ShowModal(this, "Please select an instrument first (simply touch the instrument you wish to modify)", "Instrument not selected", iMessageBox.Buttons.OK);
                    return;

                }

                var infos = ActiveLayout.InstrumentInfos;
                // _RemoveInstrument removes one matching entry per call, so this empty loop
                // repeats until it returns false, deleting every entry of that type from the
                // layout.
                do
                {
                } while (_RemoveInstrument(_selectedInstrument.Owner.Info.Type, infos));
                // The selection is cleared before BindForm rebuilds the controls without the
                // removed type.
                SelectInstrument(null);
                BindForm();

            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }

            CurrentState.AviationMap.SetMapChanged("CustInstr.Remove");

        }

        bool _RemoveInstrument(InstrumentType type, List<InstrumentInfo> infos)
        {
            // Scans from the end, so the most recently added entry of the type goes first, and
            // removing by index does not disturb the indices still to visit.
            for (int i = infos.Count - 1; i >= 0; --i)
            {
                var info = infos[i];
                if (info.Type == type)
                {
                    infos.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        void _AddInstrument(InstrumentInfo instrInfo)
        {
            _OnAddInstrument(instrInfo);
            _DrawForm();
        }

        /// <summary>
        /// handles the 'Add' menu item
        /// </summary>
        void BtnAdd_Click(iControl button, Point clickpoint)
        {
            try
            {
                var form = new SelectInstrumentForm(this);

                // Adds only when the picker returns OK; a cancelled picker changes nothing.
                if (form.ShowDialog() == iDialogResult.OK)
                    _AddInstrument(form.SelectedInstrument);

            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }
        }

        void _OnAddInstrument(InstrumentInfo addedInstr)
        {
            // A null info is ignored without redrawing.
            if (addedInstr == null)
            {
                return;
            }

            var infos = ActiveLayout.InstrumentInfos;

            // Types are unique within a layout: an info whose type is already present is not
            // added, and that type's existing control is only selected instead.
            bool alreadyHas = false;
            foreach (var info  in infos)
            {
                if (info.Type == addedInstr.Type)
                {
                    alreadyHas = true;
                }
            }

            if (!alreadyHas)
            {
                infos.Add(addedInstr);
            }

            // Rebinding recreates CurrentState.ActiveInstruments from the updated list, so the
            // loop below finds the new control for the added type.
            BindForm();
            foreach (var instr in CurrentState.ActiveInstruments)
            {
                if (instr.Info.Type == addedInstr.Type)
                {
                    SelectInstrument(instr);
                    if (alreadyHas)
                        break;

                    // A new instrument starts centered on the screen and is then moved vertically
                    // to stay clear of this dialog.
                    int instrX = (Constants.Width - _selectedInstrument.Size.Width) / 2;
                    int instrY = (Constants.Height - _selectedInstrument.Size.Height) / 2;

                    // When the dialog's top is below 80, the instrument's top is kept at least 40
                    // pixels above the dialog. For example, with a 600-high screen and a 100-high
                    // instrument the centered Y is 250. With the dialog at Y 200 the limit is 160,
                    // so the instrument moves to 160. With the dialog at Y 400 the limit is 360,
                    // so 250 stays.
                    if (Location.Y > 80)
                    {
                        int max = Location.Y - 40;
                        if (max < 0)
                        {
                            max = 0;
                        }
                        instrY = MathUtil.Clamp(instrY, 0, max);
                    }
                    else
                    {
                        // When the dialog is near the top, the instrument's top is kept at or
                        // below the dialog's bottom, but at most 40 pixels above the screen's
                        // bottom, and no lower than the screen height minus the instrument's
                        // height.
                        int min = Frame.Bottom;
                        if (min > Constants.Height - 40)
                            min = Constants.Height - 40;
                        instrY = MathUtil.Clamp(instrY, min, Constants.Height - _selectedInstrument.Size.Height);
                    }
                    PositionInstrument(instr, instrX, instrY);

                    instr.OnAddingInConfig();

                    break;
                }
            }

            CurrentState.AviationMap.SetMapChanged("CustInstr.Add");

        }

        void BtnHelp_Click(iControl button, Point clickpoint)
        {
            try
            {
                // show instructions
                string message = "Touch any Instrument on the map, and then \"Toggle Size\" and \"Toggle Color\" buttons may be used to modify the instrument appearance. \n\nTouch-and-Drag to reposition an instrument.\n\nFor instruments with added Options, tap 'Instrument Options' to configure these options.\n\nUse the \"Add Instrument\" button to add additional instruments to the map.\n\n(It may be necessary to reposition other instruments to ensure all remain visible.)\n\nTap \"Select Layout\" to select or create a new instrument group or to reset to defaults.\n\nNote: Although all the instruments will be shown on the map while in this design mode, in normal flight some instruments will be hidden when not applicable.  For example, \"Dist:Final\" will only appear when a flight plan is active.";
                iMessageBox.ShowModal(null, message, "Instructions: Customizing Instruments", iMessageBox.Buttons.OK);

            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }
        }

        void BtnSave_Click(iControl button, Point clickpoint)
        {
            try
            {
                // save these instrument changes!
                var group = ActiveLayout;

                // Highlights button index 2, which corresponds to Save as New.
                iMessageBox.HighlightButtonIndex = 2;
                var answer = MessageBox.ShowModal(this, "Save changes to the Current Layout '" + group.Name + "', or save to a New Layout?",
                    "Save Options - " + group.Name, iMessageBox.Buttons.YesNo, preferredLocation: iMessageBox.Location.Center,
                    button1Text: "Save Current", button2Text: "Save as New", button0Text: null);

                // Yes means Save Current: the whole settings object is saved and the dialog
                // closes. Any other answer goes to CreateNewGroup, which may leave the dialog
                // open.
                if (answer == iDialogResult.Yes)
                {
                    var settings = ActiveSettings;
                    settings.Save();
                    Close();
                }
                else
                {
                    CreateNewGroup();
                }
                // A device sync upload is requested after either choice, including when
                // CreateNewGroup saved nothing.
                CurrentState.App.RequestDeviceSyncUpload();

            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }
        }

        void BtnCancel_Click(iControl button, Point clickpoint)
        {
            CancelAndClose();
            
        }

        public void CancelAndClose()
        {
            // load the old settings
            try
            {
                // Replaces the in-memory settings, including every unsaved edit in this session,
                // with a freshly loaded copy. The instruments are then rebuilt from it before
                // closing.
                ActiveSettings = InstrumentSettings.Load();

                // set up to reflect the changes to the map 
                CurrentState.App.SetupInstruments(null, false, "CustInstr.Close");

                Close();
            }
            catch (Exception ey)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ey);
            }
        }

        protected override void _OnClosed()
        {
            base._OnClosed();

            // Every active instrument is reset after the dialog has closed.
            foreach (var instr in CurrentState.ActiveInstruments)
                instr.Reset();

            if (OnNextFormClosed != null)
            {
                // The callback is copied and cleared before being scheduled, so it runs at most
                // once. A new callback assigned while it runs is kept for the next close.
                var saveForm = OnNextFormClosed;
                OnNextFormClosed = null;
                Platform.Instance.ExecuteOnNextTick(saveForm);
            }
        }

        /// <summary>
        /// This undoes what _OnShowing set up: the selection, the three mouse subscriptions,
        /// Instance, config mode and the map freeze.
        /// </summary>
        protected override void _OnClosing()
        {
            base._OnClosing();

            try
            {
                InstrumentControl.SelectedInstrument = null;
                MapControl.AnyMouseDown -= HandleMouseDown;
                MapControl.AnyMouseUp -= HandleMouseUp;
                MapControl.AnyMouseMove -= HandleMouseMove;


                // Instance is cleared only if it still refers to this form.
                if (Instance == this)
                {
                    Instance = null;
                }
                CurrentState.InstConfigMode = false;
                CurrentState.AviationMap.FreezeMap = false;

            }
            catch (Exception eb)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", eb);
            }

        }

    }
}
