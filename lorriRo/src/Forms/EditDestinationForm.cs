/*
 * Full-screen editor for creating or changing a Destination. OpenForm closes any earlier editor
 * and opens a new one. For a new destination it first sets the location from the context menu or
 * the aircraft and finds the nearest airport within 100 NM. Edits go to a clone: each field tap
 * opens a keyboard on the next tick and writes the result through a setter lambda, marking the
 * form changed. Save validates the clone, copies it into the original, registers group membership,
 * writes a local record and uploads it. The upload callback then reconciles the server-assigned
 * ID.
 */
using Android.Content;
using Android.Widget;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;
using lorriRo.Forms;
using lorriRo.Data;
using lorriRo.Controls;
using static lorriRo.Constants;

using SWCollections = System.Collections;
using static lorriRo.Data.Destination.Group;
using System.Reflection.Metadata;
using System.Reflection.Emit;
using static lorriRo.Utilities;
using Android.App;

using AndroidThemeResource = Android.Resource;   // Namespace name of many system resources.


namespace lorriRo.Forms
{
    /** /brief
     */
    class EditDestinationForm : iForm
    {
        /// <summary>
        /// Search radius for the nearest airport. Only the closest single result is requested.
        /// </summary>
        const int NearestAirportSearchDistanceNM = 100;

        /// <summary>
        /// The editor currently open, which OpenForm closes before opening another.
        /// </summary>
        static EditDestinationForm ActiveInstance;
        Destination _OriginalDestination;
        /// <summary>
        /// Working copy that all fields edit. It is copied into _OriginalDestination only on a
        /// successful Save, so Cancel leaves the original untouched.
        /// </summary>
        Destination _Destination;
        bool _isNew;
        Action _afterSave;
        /// <summary>
        /// Set by any accepted keyboard entry or group change. If it is still false on Save, no
        /// validation or upload happens.
        /// </summary>
        bool _hasChanged;
        LayoutManager MainLay;
        /// <summary>
        /// Group selection pending from the menu. It is committed to _Destination only when the
        /// menu closes.
        /// </summary>
        Destination.Group.NameFlags _nameFlags;

        public static void OpenForm(DestinationsForm owner, Destination dst, bool isNew, Action afterSave)
        {
            ActiveInstance?.Close();

            // if this is new, set the location to that of the main map and get the nearest airport for it
            if (isNew)
            {
                // The coordinate under the context options takes priority while they are showing.
                // Otherwise the aircraft's position is used.
                Coordinate loc = UI.Instance.AreContextOptionsShowing ? ContextOptionsForm.Instance.Coordinate : CurrentState.Aircraft.Location;
                dst.Location = loc;

                var apt = NavDB.Find.AirportsByLocation(loc, Distance.FromNauticalMiles(NearestAirportSearchDistanceNM), 1, false, false);
                // With no airport in range, Airport.Header.Null is used and the code becomes the
                // empty static string.
                var airport = apt.Count > 0 ? apt[0].Airport : Airport.Header.Null;
                dst.AirportCode = airport.IsValid ? airport.AirportCode : NavDB.StaticString.Empty;
            }

            ActiveInstance = new EditDestinationForm(owner, dst, isNew, afterSave);
            ActiveInstance.Show();
        }

        /** /brief Constructor
         * /note Form is created in inactive state - must call Show() to activate
         */
        public EditDestinationForm(DestinationsForm owner, Destination dst, bool isNew, Action afterSave) : base(owner, false)
        {
            _OriginalDestination = dst;
            // The form is built from the clone, so the fields show the working copy.
            _Destination = dst.Clone();
            _isNew = isNew;
            OnConstruct();
            _afterSave = afterSave;
        }

        static Rectangle RectAtZero(int width, int height) => new Rectangle(0, 0, width, height);

        /// <summary>
        /// Order matters. The scroll panel's height comes from Height and the close button's
        /// bottom, and the bottom buttons are placed from MainScrollPanel.Bottom, so they are
        /// created last.
        /// </summary>
        void OnConstruct()
        {
            _noTitleBarCloseButton = false;

            SetFullSizeFrame();

            _CreateTopRow();
            
            int y = _titleBar.Bottom + 2;

            AddCloseButton();

            // Create a scrollable panel with the new content
            y = LastControl.Bottom + 4;

            int bottomBtnHeight = iButton.StandardHeight;
            _AddMainScrollPanel(y, bottomBtnHeight);

            // create the bottom buttons after because this makes sizing the overall
            // window easier (tells us where the bottom is).
            _CreateBottomButtons();

            _OnConstruct();
        }

        void _CreateTopRow()
        {
            TitleBarBackground = DestinationDetailForm.S_TitleBarBackBrush;   // use this gradient instead of just solid brush

            base.TitlebarText = (_isNew ? "New" : "Edit") + " Destination";
        }
        void _AddMainScrollPanel(int y, int btnHeight)
        {
            int sideMargin = 2;
            // For example, Height 600, y 40 and buttons 50 tall give 600 - 40 - 8 - 50 = 502 px.
            int mainScrollPnlHeight = Height - y - 8 - btnHeight;
            MainScrollPanel = new ScrollablePanel(this, sideMargin, y, Width - sideMargin*2, mainScrollPnlHeight, true, true);
            MainScrollPanel.AllowInitialVelocityForMissingScrollbar = false;
            _CreateMainScrollControls();
        }

        void _CreateMainScrollControls()
        {
            // Clearing the drawn controls first lets a rebuild avoid stacking a second background
            // over the old one.
            MainScrollPanel.DrawnControls?.Clear();

            DestinationDetailForm.AddMainBackgroundGradient(MainScrollPanel);
            // Each Lay call positions a control relative to the previous one, below or to the
            // right, using these gaps and padding.
            MainLay = new LayoutManager()
            {
                Context = MainScrollPanel,
                Padding = new ThicknessI(4, 4, 4, 4),
                XGap = 6,
                YGap = 6
            };
            MainLay.BeginLayout();

            lorriRo.Controls.iControl ctrl;

            string groupsTxt = DestinationsForm.MultipleGroupsText(_Destination.GroupNameFlags, true)
                              .LimitLengthWithDots(35);
            // The Type field passes no setter. Its click opens the group menu, which updates the
            // flags itself.
            _CreateLabelAndTextBox(LayAt.NextDown, "Type:", groupsTxt, xGap:4, 80, 300, _GroupsTextBox_Click);
            _CreateLabelAndTextBox(LayAt.NextDown, "Name:", _Destination.Title, 4, 80, MainScrollPanel.Width - 4 - 4, null, _ => _Destination.Title = _);
            // Typed airport text is converted to a NavDB static string before it is stored.
            _CreateLabelAndTextBox(LayAt.NextDown, "Airport:", _Destination.AirportCode, 4, 80, 50, null, _ => _Destination.AirportCode = NavDB.StaticString.Create(_));

            // NextRight places Phone on the same row as Airport.
            _CreateLabelAndTextBox(LayAt.NextRight, "Phone:", _Destination.Phone, 4, 60, 200, null, _ => _Destination.Phone = _);
            _CreateLabelAndTextBox(LayAt.NextDown, "Website:", _Destination.Website, 4, 80, MainScrollPanel.Width - 4 - 4, null, _ => _Destination.Website = _);

            ctrl = new iLabel("Description:", RectAtZero(100, 22), 4, LabelStyle);
            MainLay.Lay(LayAt.NextDown, ctrl);

            var descTB = new iTextBox(_Destination.Description, RectAtZero(600, 200), 4, DescriptionFont);
            descTB.BackgroundBrush = iLabelAndText.DefaultTextboxBackground;
            descTB.IsClickable = true;
            descTB.KeyboardMode = KeyboardMode.MultiLineText;
            descTB.MaxCharacters = 4000;
            descTB.IsTextVerticallyCentered = false;
            // The description uses the multi-line keyboard, limited to 4000 characters, and its
            // setter updates the clone.
            descTB.Click += (ctrl1, mouseLoc) => ContentsTextBox_Click(ctrl1 as iTextBox, mouseLoc, "Description", _ => _Destination.Description = _);
            MainLay.Lay(LayAt.NextDown, descTB);

            // Pic
            int w = 300;
            int h = 200;
            // The picture box is 300 by 200 on a dark blue background.
            var pic = DestinationDetailForm.LoadBitmap(w, h);
            iBrush bkgnd = iBrushes.Blue_Dark;
            var picPnl = new iPictureBox(new Rectangle(0, 0, w, h), bkgnd, pic, null);
            MainLay.Lay(LayAt.NextDown, picPnl);


            // Layout is closed before the panel is redrawn with its new controls.
            MainLay.EndLayout();
            MainScrollPanel.Draw("_CreateMainScrollControls");
        }

        int _CreateBottomButtons()
        {
            int x, y;

            x = 10;
            y = MainScrollPanel.Bottom + 3;

            // 3 buttons
            int btnWidth = (Width - 40) / 3;
            int xSpc = 10;
            _AddBottomButton("Cancel", ref x, y, btnWidth, xSpc, false, _HandleButton_Cancel);
            _SkipBottomButton(ref x, btnWidth, xSpc);
            _AddBottomButton("Save", ref x, y, btnWidth, xSpc, true, _HandleButton_Save);

            // Only real buttons are in _bottomButtons; skipped slots add nothing.
            iControl.SetFontDependencies(_bottomButtons);
            return y;
        }

        // Labels

        iLabelAndText _CreateLabelAndTextBox(LayAt layAt, string text1, string text2, int xGap, int text1Width, int text2Width, Action<iControl, Point> onClick=null, Action<string> onChange=null, bool subtractText1FromText2Width=false, bool readOnly=false)
        {
            // generic, applies to all these:
            var lbl = iLabelAndText.New(text1, text2, xGap, text1Width, text2Width, 22,
                                        LabelStyle, OneLineTextboxFont, subtractText1FromText2Width, readOnly);
            // Read-only fields get no click handlers. An editable field can have both an onClick
            // and a keyboard handler.
            if (!readOnly)
            {
                lbl.TextBox.IsClickable = true;
                if (onClick != null)
                {
                    lbl.TextBox.Click += onClick;
                }

                if (onChange != null)
                {
                    // The keyboard is titled with the label's text, and the entered value goes to
                    // onChange.
                    lbl.TextBox.Click += (ctrl, mouseLoc) => ContentsTextBox_Click(ctrl as iTextBox, mouseLoc, lbl.Label.Text, onChange);
                }
            }

            MainLay.Lay(layAt, lbl);

            return lbl;
        }

        /// <summary>
        /// Runs on the next tick and gets input from KeyboardForm.GetInput, seeded with the box's
        /// current text, limit and keyboard mode. A cancelled entry changes nothing. An accepted
        /// one updates the box and the clone, marks the form changed, and redraws on a later tick.
        /// Exceptions are logged.
        /// </summary>
        void ContentsTextBox_Click(iTextBox tb, Point mouseLoc, string label, Action<string> onChange)
        {
            // launch a keyboard form
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                try
                {
                    var txt = KeyboardForm.GetInput(this, label, null, tb.Text, 1,
                                                    false,
                                                    tb.MaxCharacters, tb.KeyboardMode, out var cancelled);
                    if (!cancelled)
                    {
                        tb.Text = txt;
                        onChange?.Invoke(txt);
                        _hasChanged = true;
                        Platform.Instance.ExecuteOnNextTick(() =>
                        {
                            MainScrollPanel.Draw("One textbox changed");
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("EditDestinationForm.ContentsTextBox_Click() - exception: {0}", ex);
                }
            });
        }
        /** /brief Group Select/Filter menu should be shown/hidden.
         * Some items can be selected, and they are worth noting to the user.
         */
        void _GroupsTextBox_Click(iControl sender, System.Drawing.Point mouseLoc)
        {
            iTextBox tb = sender as iTextBox;

            Platform.Instance.ExecuteOnNextTick(() =>
            {
                try
                {
                    // user may have changed it when not in edit
                    _nameFlags = _Destination.GroupNameFlags;
                    // If the form has closed by the time the tick runs, no menu is shown.
                    if (!IsActive)
                        return;

                    // The callback may fire on each selection change, which only updates
                    // _nameFlags. The selection is committed when the menu reports it has closed.
                    DestinationsForm.GroupSelectMenu.ShowGroupSelectMenu(this, DestinationsForm.GroupSelectType.Assign, _Destination.GroupNameFlags, null, mouseLoc, (flags, onClose) =>
                    {
                        _nameFlags = flags;
                        if (onClose)
                        {
                            GroupsSelect_OnClose(tb, false);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("EditDestinationForm.GroupsTextBox_Click() - exception: {0}", ex);
                }
            });
        }
        /** /brief When selection changes, assign to _Destination, 
         * Do *not* notify groups of NEW membership quite yet - still in edit mode
         * and user could still cancel.
         */
        void GroupsSelect_OnClose(iTextBox tb, bool wasCancelled)
        {
            // Only an uncancelled close writes the flags to the clone and refreshes the text box.
            // Group membership is registered later, on Save.
            if (!wasCancelled)
            {
                _Destination.GroupNameFlags = _nameFlags;
                tb.Text = DestinationsForm.MultipleGroupsText(_nameFlags, true);
                _hasChanged = true;
            
                Platform.Instance.ExecuteOnNextTick(() => {
                        MainScrollPanel.Draw("One textbox changed");
                    });
            }
        }

        #region Bottom Button Area
        /// <summary>
        /// Holds the real bottom buttons so they can share font settings.
        /// </summary>
        List<iControl> _bottomButtons = new List<iControl>();

        /// <summary>
        /// Advances x by one slot without creating a button.
        /// </summary>
        void _SkipBottomButton(ref int x, int btnWidth, int xSpc)
        {
            _AddBottomButton(null, ref x, 0, btnWidth, xSpc, false, null);
        }

        iButton _AddBottomButton(string text,
                                       ref int x, int y,
                                       int btnWidth,
                                       int xSpc,
                                       bool isHighlighted,
                                       Action<iControl, System.Drawing.Point> clickHandler)
        {
            var btn = S_AddBottomButton(text, ref x, y, btnWidth, xSpc, isHighlighted, clickHandler, AddButton);
            if (btn != null) _bottomButtons.Add(btn);
            return btn;
        }

        /// <summary>
        /// Static and driven by a button-adding delegate, so other forms can use the same slot
        /// layout. x advances by btnWidth + xSpc even when text is null, in which case null is
        /// returned.
        /// </summary>
        public static iButton S_AddBottomButton(string text,
                                                     ref int x, int y,
                                                     int btnWidth,
                                                     int xSpc,
                                                     bool isHighlighted,
                                                     Action<iControl, System.Drawing.Point> clickHandler,
                                                     AddButtonDeleg addButtonDeleg)
        {
            iButton btn = null;
            if (text != null)
            {
                btn = addButtonDeleg(text, x, y, btnWidth, clickHandler);
                btn.Highlighted = isHighlighted;
            }

            x += btnWidth + xSpc;

            return btn;
        }

        // Save, Cancel:
        void _HandleButton_Cancel(iControl btn, System.Drawing.Point mouseLoc)
        {
            Close();
        }
        /** /brief Save - validate info, if valid close.
         */
        void _HandleButton_Save(iControl btn, System.Drawing.Point mouseLoc)
        {
            // Checks run in order: name, description, airport, groups. The first failure shows a
            // message and returns without closing, so the user can keep editing.
            if (_hasChanged)
            {
                // Ensure this is complete based on requiremens
                if (string.IsNullOrEmpty(_Destination.Title))
                {
                    InformUserIncompleteDestination("Name is empty.");
                    return;
                }

                if (string.IsNullOrEmpty(_Destination.Description))
                {
                    InformUserIncompleteDestination("Description is empty.");
                    return;
                }

                if (_Destination.AirportCode.IsNull)
                {
                    InformUserIncompleteDestination("Select a nearby airport.");
                    return;
                }

                if (_Destination.GroupNameFlags == 0)
                {
                    InformUserIncompleteDestination("Select one or more groups. \"Other\" if no appropriate group.");
                    return;
                }

                // The not-specified marker is removed before the copy, so the original never keeps
                // it alongside real groups. Group registration runs on the updated original.
                _Destination.RemoveNotSpecifiedIfAnyGroupSet();
                _OriginalDestination.CopyFrom(_Destination);
                _OriginalDestination.AddMeToCorrectGroups();

                // Upload is attempted only when a record path comes back.
                string filepath = Destination.ClientServer.SaveLocalDestinationRecord(_OriginalDestination);
                if (filepath != null)      // a string AND file exists
                {
                    Destination.ClientServer.Client.UploadDestination(filepath, OnDestinationUploaded);
                }

                // Queued for the next tick, so it runs after the Close below has taken effect.
                Platform.Instance.ExecuteOnNextTick(_afterSave);
            }
            else
            {
                MessageBox.ShowModal(null, "No information entered.", "Destination not created", iMessageBox.Buttons.OK);
            }

            Close();
        }

        /// <summary>
        /// On failure nothing changes. On success, the matching destination in the list takes the
        /// server record ID. If that entry is a different instance from the uploaded one, the
        /// uploaded one gets the ID and the list entry gets its update version. If there is no
        /// match, the uploaded destination is added.
        /// </summary>
        public static void OnDestinationUploaded(bool success, Destination dst2, int recordId)
        {
            // change server ID if necessary.  Note that _OriginalDestication may not be the same reference as the one in the list, which was passed in
            // by SaveLocalDestinationRecord above.
            if (success)
            {
                var orig = Destination.FindOriginal(dst2);
                if (orig != null)
                {
                    if (orig != dst2)
                    {
                        dst2.DestinationID = recordId;
                        orig.DBUpdateVersion = dst2.DBUpdateVersion;
                    }
                    orig.ChangeID(recordId, true);
                }
                else
                {
                    Destination.Add(dst2);
                }

            }

        }

        void InformUserIncompleteDestination(string msg)
        {
            MessageBox.ShowModal(this, msg, "Destination is not complete", iMessageBox.Buttons.OK);
        }

        #endregion

        /// <summary>
        /// Both text box fonts and the label style are shared with the detail form's appearance.
        /// </summary>
        static readonly iFont OneLineTextboxFont = iFonts.Tahoma12;
        static readonly iFont DescriptionFont = iFonts.Tahoma12;
        static UIStyle LabelStyle = DestinationDetailForm.LabelStyle;
    }
}
