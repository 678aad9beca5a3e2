/*
 * Keeps user-defined map waypoints in named groups, each group saved as a pipe-delimited text file
 * in a per-user folder. The same class also holds the type/icon registry, the edit forms, a
 * spatial quadtree, search helpers and a KML importer. The Controller singleton builds the folder
 * paths, sets up Settings and TypeOption, then loads every group file and registers each group in
 * an exact-name table and a lowercase table. A location reaches its group through the Controller
 * by name. OnEdited and SetGroup rewrite the owning group file, and type edits rewrite the types
 * file and mark labels dirty so they are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using lorriRo.Controls;
using lorriRo.Forms;
using Android.OS;
using System.Drawing;
using SkiaSharp;
using static lorriRo.Utilities;
using lorriRo.Application;

namespace lorriRo.Data {
    /// <summary>
    /// A single waypoint: name, description, coordinate, optional per-location type, size and
    /// colour overrides, and the name of its owning group. Sorting through IComparable compares
    /// Name only.
    /// </summary>
    [Serializable]
    public class CustomLocation : IBinSerializable, IComparable<CustomLocation> {
        /// <summary>
        /// FOLDERNAME is added to Constants.UserDir only when AppLogic.CustomWaypointsDir is null.
        /// The trailing slash lets file names be joined on directly.
        /// </summary>
        public const string FOLDERNAME = "#CustomWaypoints/";
        /// <summary>
        /// Set by the Controller constructor, with backslashes turned into forward slashes. Group
        /// files, the types file and imported icon files all live directly in this folder.
        /// </summary>
        public static string FolderPath;
        /// <summary>
        /// FolderPath + "Default" + FileExt. The legacy file is copied here the first time the
        /// folder is created.
        /// </summary>
        public static string DefaultFilePath;
        /// <summary>
        /// FolderPath + "Import/". The KML importer looks here for .kml files, and icon import
        /// looks in its "Icons/" subfolder for png files.
        /// </summary>
        public static string ImportFolder;

        /// <summary>
        /// Legacy single-file name under Constants.UserDir. Controller.Initialize copies it to
        /// DefaultFilePath only in the run that first creates the waypoint folder.
        /// </summary>
        public const string _Old_FILENAME = "CustomLocations.txt";

        /// <summary>
        /// Group file extension. Controller.Initialize turns file names back into group names by
        /// removing it.
        /// </summary>
        public const string FileExt = ".icw";

        #region ------------ MIRRORED ------------

        public string Name;
        public string Description;

        /// <summary>
        /// A null override means "use the default". The IconType, Size and Color getters substitute
        /// the default, and their setters store null when given the default, so SerializeToText
        /// writes an empty field and the location follows later changes to the default.
        /// </summary>
        private Settings.ColorOption _color;
        private Settings.SizeOption _size;
        private TypeOption _iconType;

        /// <summary>
        /// Coordinate.Null after BinDeserialize when the stream flags no location.
        /// </summary>
        public Coordinate Location;

        #endregion -------- END OF MIRRORED --------

        /// <summary>
        /// Key passed to Controller.GetGroupByName. Membership is also held in Group.Locations, and
        /// SetGroup keeps the two in step.
        /// </summary>
        public string GroupName;

        #region ------------ Display Properties ------------

        /// <summary>
        /// Render-state fields: no serializer here reads or writes them, so they start at their
        /// defaults for every loaded or imported location.
        /// </summary>
        public Rectangle RenderedRectangle = default;
        public Rectangle ExpandedRenderedRectangle = default;
        public CustomLocation Overlapped;
        public SKPoint RenderedErasePt1 = default;
        public SKPoint RenderedErasePt2 = default;
        public Bitmap RenderedLabel;
        internal iFont RenderedFont;
        public string RenderedName;
        public bool IsNightMode;
        /// <summary>
        /// Shared by every instance and cleared at the start of each _SerializeToText call, so
        /// serialization calls must not overlap.
        /// </summary>
        private static StringBuilder _sb = new StringBuilder();

        #endregion -------- Display Prperties ---------

        /// <summary>
        /// Indexes s_dispQuant through MaxDisplayLoops. The default Moderate (value 1) gives 10.
        /// </summary>
        public static DispQuant DisplayQuantity = DispQuant.Moderate;
        /// <summary>
        /// One entry per DispQuant member in declaration order: Less 3, Moderate 10, More 20, Most
        /// 30. Adding an enum member needs a matching entry here or MaxDisplayLoops goes out of
        /// range.
        /// </summary>
        private static int[] s_dispQuant = new int[] { 3, 10, 20, 30 };

        /// <summary>
        /// Invariant lowercasing builds the keys of the lowercase group table, so lookups do not
        /// change with the device culture.
        /// </summary>
        private static string ToLowerCase(string str) {
            return str.ToLowerInvariant();
        }

        /// <summary>
        /// Casts the enum to an array index. For example, DispQuant.More is 2, which gives 20.
        /// </summary>
        public static int MaxDisplayLoops {
            get {
                return s_dispQuant[(int)DisplayQuantity];
            }
        }

        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// Goes through the IconType property, so a location with no override gets its landing
        /// status from TypeOption.DefaultType. TypeOption sets IsLanding when the type name ends in
        /// "Airport" or "Landing".
        /// </summary>
        public bool IsLanding {
            get {
                return IconType.IsLanding;
            }
        }

        /// <summary>
        /// Landing-type locations get a fake airport header built at their coordinate. All others
        /// get Airport.Header.Null, so callers can handle both through one return type.
        /// </summary>
        public Airport.Header GetFakeAirport() {
            if (IsLanding) {
                return Airport.Header.CreateFake(Location);
            } else {
                return Airport.Header.Null;
            }
        }

        #region ----------- Properties used to override a single Cusom Location, rather than Group -------------
        /// <summary>
        /// A null override reads as TypeOption.DefaultType. Assigning DefaultType, or null as the
        /// KML importer may do, stores null, so only explicit non-default types are written to the
        /// group file.
        /// </summary>
        internal TypeOption IconType {
            get {
                if (_iconType != null)
                    return _iconType;
                else
                    return TypeOption.DefaultType;
            }
            set { _iconType = (value == TypeOption.DefaultType) ? null : value; }
        }

        /// <summary>
        /// Same null-means-default pattern as IconType, against Settings.DefaultSize. The KML
        /// importer's Medium also equals DefaultSize and is stored as null.
        /// </summary>
        internal Settings.SizeOption Size {
            get {
                if (_size != null)
                    return _size;
                else
                    return Settings.DefaultSize;
            }
            set { _size = (value == Settings.DefaultSize) ? null : value; }
        }

        /// <summary>
        /// Same null-means-default pattern, against Settings.DefaultColor ("White").
        /// </summary>
        internal Settings.ColorOption Color {
            get {
                if (_color != null)
                    return _color;
                else
                    return Settings.DefaultColor;
            }
            set { _color = (value == Settings.DefaultColor) ? null : value; }
        }
        #endregion ------- END OF THE INDIVIDUAL OVERRIDE SETTINGS PROPERTIES ------------

        #region ---------- Growth Management Methods ---------
        
        /// <summary>
        /// Call after changing a location's fields. It marks the label for redraw and replaces '|'
        /// in Name and Description with ':' so the pipe-delimited line stays parseable. It then
        /// rewrites the owning group's file. If GroupName is null or names no registered group,
        /// nothing is saved.
        /// </summary>
        public void OnEdited() {
            IsRenderedLabelDirty = true;
            _EnsureValidFields();
            var grp = this.GetGroup();
            if (grp != null) {
                grp.Save();
            }
        }

        /// <summary>
        /// Starts true so the first draw builds the label. OnEdited, type edits, icon import/delete
        /// and Controller.SetAllDirty set it again.
        /// </summary>
        public bool IsRenderedLabelDirty = true;

        #endregion -------- END OF GROWTH MANAGEMENT ------------

        #region --------- Group Methods --------

        /// <summary>
        /// Moves the location between groups. Same name (exact, case-sensitive) is a no-op. The new
        /// name must resolve to a registered group, because the result of GetGroup is used without
        /// a null check. Pass saveGroup false to batch saves and save the groups later.
        /// </summary>
        public void SetGroup(string newGroupName, bool saveGroup) {
            if (newGroupName == GroupName) return;
            // The old group is fetched before GroupName changes, because GetGroup resolves by the
            // current name.
            Group oldGroup = GetGroup();
            if (oldGroup != null) {
                oldGroup.Locations.Remove(this);
                if (saveGroup) oldGroup.Save();
            }

            GroupName = newGroupName;

            var grp = GetGroup();
            grp.Locations.Add(this);
            if (saveGroup) grp.Save();
        }

        /// <summary>
        /// Returns null when GroupName is null or not registered. The Controller tries the exact
        /// name first, then the lowercase table, so "default" still finds the "Default" group.
        /// </summary>
        public Group GetGroup() {
            Group group = null;
            if (GroupName != null) {
                group = Controller.Instance.GetGroupByName(GroupName);
            }
            return group;
        }

        /// <summary>
        /// For example, Name "Home" with type "Airport" gives "Home &lt;Airport&gt;". A location on
        /// the default type shows just "Home".
        /// </summary>
        public string GetDisplayText() {
            if (IconType != TypeOption.DefaultType)
                return Name + " <" + IconType.Name + ">";
            else
                return Name;
        }
        #endregion ------ END OF THE GROUP METHODS -------

        /// <summary>
        /// Binary layout: one Int32 that is read and discarded, the name string, then a boolean.
        /// True means a Coordinate follows; false leaves Coordinate.Null. Description, group and
        /// overrides are not part of this format.
        /// </summary>
        public void BinDeserialize(BinaryReader reader) {
            reader.ReadInt32();
            Name = reader.ReadString();
            Location = Coordinate.Null;
            if (reader.ReadBoolean()) {
                // The field is reset to the type's default value and then filled in place from the
                // reader.
                Location = default(Coordinate);
                Location.BinDeserialize(reader);
            }
        }

        public void BinSerialize(BinaryWriter writer) {
        }

        /// <summary>
        /// Dialog that adds a TypeOption (existingType null) or edits one's name and icon. Instance
        /// tracks the shown form so only one stays open. On close it reopens the type list unless
        /// OpenListFormOnClose was cleared.
        /// </summary>
        internal class EditTypeForm : iForm {
            public static EditTypeForm Instance { get; private set; }
            /// <summary>
            /// Shared by all instances. _OnClosing saves the window position and Construct reopens
            /// the next form there.
            /// </summary>
            static Point s_LastLoc = Point.Empty;

            /// <summary>
            /// Closes the type list and any open edit form first, then shows a new dialog with no
            /// owner.
            /// </summary>
            public static void ShowForm(TypeOption custType) {
                if (EditTypeListForm.Instance != null)
                    EditTypeListForm.Instance.Close();

                if (Instance != null)
                    Instance.Close();

                var form = new EditTypeForm(null, custType);
                form.ShowDialog();
            }

            public bool OpenListFormOnClose = true;

            public TypeOption ExistingType;

            public EditTypeForm(IForm owner, TypeOption existingType)
                : base(owner) {
                if (owner == null)
                    owner = CurrentState.AppForm;

                // Construct must run before TypeName is assigned, because the TypeName setter
                // writes into TxtName, which Construct creates.
                this.ExistingType = existingType;
                Construct();
                if (existingType != null) {
                    TypeName = existingType.Name;
                    _icon = existingType.Icon;
                    BtnPath.Text = existingType.Icon.Basename;
                } else {
                    TypeName = "";
                    _icon = TypeOption.DefaultType.Icon;
                    BtnPath.Text = TypeOption.DefaultType.Icon.Basename;
                }
            }

            /// <summary>
            /// Closes the other custom-waypoint forms, then any EditTypeForm other than this one,
            /// before letting the base class continue showing.
            /// </summary>
            protected override bool _OnShowing() {
                iForm.CloseCompetingForms(
                    EditTypeListForm.Instance,
                    EditCustomWaypointForm.Instance,
                    CustomWaypointListForm.Instance
                );

                if (EditTypeListForm.Instance != null)
                    EditTypeListForm.Instance.Close();

                if (Instance != null && Instance != this)
                    Instance.Close();

                return base._OnShowing();
            }
            protected override void _OnShown() {
                // Instance is published only once shown, and _OnClosing clears it.
                Instance = this;
                base._OnShown();
            }
            protected override void _OnClosing() {
                Instance = null;
                base._OnClosing();
                // Captured after the base closing logic so the next EditTypeForm opens at the same
                // place.
                s_LastLoc = this.Location;
            }

            /// <summary>
            /// Flags the map as changed so waypoint icons redraw. When OpenListFormOnClose is set,
            /// the list form opens after the next map render, on the UI thread, with the edited
            /// type selected. After a delete ExistingType is null, so the list selects its first
            /// row instead.
            /// </summary>
            protected override void _OnClosed() {
                base._OnClosed();
                AviationMap.Instance.SetMapChanged("EditingCustomTypes");
                if (this.OpenListFormOnClose) {
                    AviationMap.Instance.OnMapRenderAfterNext += () => {
                        UI.InvokeFromUI("EditingCustomTypes", delegate {
                            new EditTypeListForm(null) { LstSelectionOnOpen = this.ExistingType }.Show();
                        });
                    };
                }
            }

            static iBrush s_PanelBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker3));

            private iTextBox TxtName;
            private iButton BtnPath;
            private iButton BtnDelete;
            private iButton BtnCancel;
            private iButton BtnSave;

            /// <summary>
            /// Builds the layout. Height is 40 plus two standard button rows plus the title bar: a
            /// label-and-field row, then the action buttons anchored at the bottom. The dialog is
            /// 480 wide and opens at the last saved position.
            /// </summary>
            private void Construct() {
                int height = 40 + iButton.StandardHeight * 2 + this.TitlebarHeight;
                int x = s_LastLoc.X;
                int y = s_LastLoc.Y;
                // Gives "Add Custom Waypoint Type" for a new type and "Edit Custom Waypoint Type"
                // otherwise.
                string formName = ((ExistingType == null) ? "Add" : "Edit") + " Custom Waypoint Type";
                base.ConfigureMoveableDialog(x, y, 480, height, formName);

                int colMargin = 5;
                int colLeft = colMargin;

                int rowTop = _titleBar.Bottom;
                int rowHeight = iButton.StandardHeight;

                int colSpacing = 8;

                int txtHeight = Constants.IsCompactLayout ? 16 : 20;

                var fontS = iFonts.Tahoma11;
                var fontM = iFonts.Tahoma13Bold;
                var fontL = iFonts.Tahoma16Bold;

                #region -------- Name Field --------

                var lblName = AddControl(new iLabel("Type Name:", new Rectangle(colLeft, rowTop, 185, txtHeight), 0, fontS));

                // Two equal columns with a margin on each side and a gap between. If Width is 480,
                // (480 - 8 - 10) / 2 = 231.
                int colWidth = (this.Width - colSpacing - colMargin * 2) / 2;
                rowTop = lblName.Bottom + 1;
                TxtName = AddControl(new iTextBox("{Name}", new Rectangle(colLeft, rowTop, colWidth, rowHeight), 5, fontL));

                // The name box is clickable rather than typed into: a click opens the keyboard
                // input form through butChangeName_Click.
                TxtName.IsClickable = true;
                TxtName.Click += butChangeName_Click;

                #endregion -------- END OF NAME FIELD BLOCK ---------

                #region -------- Icon Path Field --------
                // The icon column reuses the name label's top so both columns line up. It starts
                // one column gap to the right of the name box.
                rowTop = lblName.Top;
                colLeft = TxtName.Right + colSpacing;
                var lblPath = AddControl(new iLabel("Icon Assigned:", new Rectangle(colLeft, rowTop, 200, txtHeight), 0, fontS));
                rowTop = lblPath.Bottom + 1;
                BtnPath = AddControl(new iButton("{Path}", new Rectangle(colLeft, lblPath.Bottom + 1, colWidth, rowHeight)));
                // Indenting the text by the button height leaves a square at the left, where
                // _DrawIcon paints the icon.
                BtnPath.TextIndent = BtnPath.Height;
                BtnPath.IsTextCentered = false;
                BtnPath.OnDrawn = _DrawIcon;
                BtnPath.Click += BtnIcon_Click;
                #endregion -------- END OF ICON PATH FIELD BLOCK ---------

                #region ------ Action Buttons -------
                // Action buttons sit one standard height plus 7 pixels above the bottom edge,
                // starting 10 pixels from the left.
                rowTop = this.Height - iButton.StandardHeight - 7;
                colLeft = 10;

                bool adjustForDelete = (ExistingType != null);

                // With Delete there are three buttons: (480 - 40) / 3 = 146 each if Width is 480.
                // Without it there are two: (480 - 30) / 2 = 225. Each is followed by a 10-pixel
                // gap.
                colWidth = (adjustForDelete) ? (this.Width - 40) / 3 : (this.Width - 30) / 2;

                if (adjustForDelete) {
                    this.BtnDelete = AddButton("Delete", colLeft, rowTop, colWidth, butDelete_Click);
                    colLeft = this.BtnDelete.Right + 10;
                }
                this.BtnCancel = AddButton("Cancel", colLeft, rowTop, colWidth);
                // Cancel has no click handler. Its dialog result is what closes the form.
                this.BtnCancel.DialogResult = iDialogResult.Cancel;
                colLeft = this.BtnCancel.Right + 10;
                this.BtnSave = AddButton("Save", colLeft, rowTop, colWidth, butSave_Click);
                this.BtnSave.Highlighted = true;
                #endregion ------ END OF ACTION BUTTONS ------

                _OnConstruct();
            }

            /// <summary>
            /// Centres the icon vertically with (button height - image height) &gt;&gt; 1 and uses
            /// the same pad from the left edge. For example, a 40-pixel button and a 24-pixel image
            /// give a pad of 8.
            /// </summary>
            private void _DrawIcon(iControl btn, Graphics g, Bitmap b, Point loc) {
                var image = _icon.Image.Bitmap;
                int iconPad = (btn.Height - image.Height) >> 1;
                var rect = new Rectangle(btn.Left + iconPad, btn.Top + iconPad, image.Width, image.Height);
                g.DrawImage(image, rect, true);
            }

            /// <summary>
            /// Opens a pick list of every registered icon name with the current one preselected. It
            /// then attaches each item's image, looked up by the item text, before showing the
            /// menu. Selection goes to _SetIcon.
            /// </summary>
            private void BtnIcon_Click(iControl arg1, Point arg2) {
                var menu = PopupMenu.CreateStringListSelectionMenu(
                    this, "Select Icon",
                    TypeOption.Icons.Keys,
                    this.BtnPath.Text,
                    Platform.Instance.MousePosition,
                    _SetIcon
                );
                foreach (var item in menu._form.PopupMenuItems) {
                    var icon = TypeOption.Icons[item.Text];
                    item.Icon = icon.Image;
                    item.Icon.DrawWithTransparency = true;
                }
                menu.Show();
            }
            /// <summary>
            /// An unknown name falls back to the default icon, while the button still shows the
            /// chosen name. When no type name has been entered yet and no type already uses that
            /// name, the icon name is offered as the type name.
            /// </summary>
            private void _SetIcon(Coordinate coord, Point mouseLoc, string iconName) {
                if ( !TypeOption.Icons.TryGetValue(iconName, out _icon)) {
                    _icon = TypeOption.DefaultType.Icon;
                }
                this.BtnPath.Text = iconName;
                if (this.TypeName == "" && !TypeOption.Table.ContainsKey(iconName)) {
                    this.TypeName = iconName;
                }
                this.DrawnPanel.Draw("IconChanged");
            }

            string _typeName;
            private TypeOption.IconDef _icon;
            /// <summary>
            /// The setter mirrors the value into TxtName, so the field and the text box cannot
            /// drift apart.
            /// </summary>
            public string TypeName {
                get { return _typeName; }
                set {
                    _typeName = value;
                    this.TxtName.Text = _typeName;
                }
            }

            /// <summary>
            /// Asks for confirmation. Yes removes the type from Table and List, saves the types
            /// file, and resets every location explicitly using it to the default type, saving each
            /// group that changed. Whatever the answer, ExistingType is then cleared and the form
            /// closes through _SyncAndClose.
            /// </summary>
            private void butDelete_Click(iControl btn, Point mousePos) {
                if (ExistingType != null) {
                    iMessageBox.HighlightButtonIndex = 2;
                    var result = iMessageBox.ShowModal(
                        this,
                        "Do you want to delete this Custom Type '" + this.ExistingType.Name + "'?",
                        "Delete Custom Type?",
                        iMessageBox.Buttons.YesNo,
                        "Delete It", "Cancel"
                    );
                    if (result == iDialogResult.Yes) {
                        // Delete the custom type, but set any associated waypoints to default.
                        TypeOption.Table.Remove(ExistingType.Name);
                        TypeOption.List.Remove(ExistingType);
                        TypeOption.SaveList();

                        foreach (var group in Controller.Instance.AllGroups) {
                            bool changedGroup = false;
                            foreach (var loc in group.Locations) {
                                // Reference comparison on the IconType property. Locations without
                                // an override read as DefaultType, so only explicit uses of this
                                // type match.
                                if (loc.IconType == ExistingType) {
                                    changedGroup = true;
                                    loc.IconType = TypeOption.DefaultType;
                                }
                            }
                            if (changedGroup) {
                                group.Save();
                            }
                        }
                    }

                    // Cleared whatever the dialog answer, so the reopened list form has no
                    // selection to restore.
                    ExistingType = null;

                    _SyncAndClose();
                }
            }

            /// <summary>
            /// Three paths. A new name either reuses an existing type of that name or creates and
            /// registers one. A rename is refused if the name is taken; otherwise the Table key
            /// changes and affected groups are saved. In every success path the chosen icon is
            /// stored, the types file saved, LastEditedType set and the form closed. An empty name
            /// only shows a message. Exceptions are logged.
            /// </summary>
            private void butSave_Click(iControl btn, Point mousePos) {
                try {
                    if (!string.IsNullOrEmpty(this.TypeName)) {

                        if (ExistingType == null) {
                            // Adding a name that already exists edits that existing type instead
                            // of creating a second Table key, which Add would reject.
                            if (!TypeOption.Table.TryGetValue(TypeName, out ExistingType)) {
                                ExistingType = new TypeOption(TypeName);
                                TypeOption.List.Add(ExistingType);
                                TypeOption.Table.Add(ExistingType.Name, ExistingType);
                            }
                        } else {
                            if (ExistingType.Name != this.TypeName) {
                                if (TypeOption.Table.ContainsKey(TypeName)) {
                                    iMessageBox.ShowModal(null,
                                        "Custom Type '" + TypeName + "' already exists.  Please choose a unique type name.",
                                        "Custom Type Name Conflict", iMessageBox.Buttons.OK);
                                    return;
                                }
                                // The old key is removed before Name changes, because removing
                                // needs the old name.
                                TypeOption.Table.Remove(ExistingType.Name);
                                TypeOption.Table.Add(TypeName, ExistingType);
                                ExistingType.Name = TypeName;
                                // Group files store types by name, so each group with a location
                                // using this type is rewritten with the new name.
                                foreach (var group in Controller.Instance.AllGroups) {
                                    if (group.Locations.Exists(l => l.IconType == ExistingType)) {
                                        group.Save();
                                    }
                                }
                            }
                        }

                        ExistingType.Icon = _icon;
                        TypeOption.SaveList();
                        TypeOption.LastEditedType = ExistingType;
                        _SyncAndClose();
                    } else {
                        iMessageBox.ShowModal(this,
                            "You must enter a name for this custom type.",
                            "Type Name Required", iMessageBox.Buttons.OK);
                    }

                } catch (Exception ex) {
                    Log.ErrorLimited("CustomType.butSave_Click() - exception: {0}", ex);
                }
            }
            /// <summary>
            /// Marks labels dirty for locations whose effective type name equals TypeName, requests
            /// a device sync upload, and closes with OK.
            /// </summary>
            private void _SyncAndClose() {
                foreach ( var loc in Controller.Instance.All) {
                    if (loc.IconType.Name == this.TypeName) {
                        loc.IsRenderedLabelDirty = true;
                    }
                }
                CurrentState.App.RequestDeviceSyncUpload();

                this.iDialogResult = iDialogResult.OK;
                this.Close();
            }

            /// <summary>
            /// Runs on the next tick. The first time a name is entered, while the icon is still the
            /// default one, an icon with the same name is assigned automatically. For example,
            /// entering "Tower" picks a "Tower" icon if one is registered.
            /// </summary>
            private void butChangeName_Click(iControl btn, Point mousePos) {
                Platform.Instance.ExecuteOnNextTick(delegate {
                    try {
                        string name = KeyboardForm.GetInput(
                            this, "Name for Custom Type", null,
                            this.TypeName);
                        if (!string.IsNullOrEmpty(name)) {
                            // Captured before TypeName is overwritten, since the check is whether
                            // the name was empty before this edit.
                            bool needInit = string.IsNullOrEmpty(this.TypeName);
                            this.TypeName = name;
                            if (needInit
                                && _icon == TypeOption.DefaultType.Icon
                                && TypeOption.Icons.TryGetValue(name, out var icon)) {
                                _icon = icon;
                                this.BtnPath.Text = name;
                            }
                            this.DrawnPanel.Draw("NameChanged");
                        }
                    } catch (Exception ex) {
                        Log.ErrorLimited("CustomType.butChangeName_Click() - exception: {0}", ex);
                    }
                });
            }
        }

        /// <summary>
        /// Lists every type sorted by name, each drawn with its icon. Add and Edit close this form
        /// and open EditTypeForm on the next tick. The Import button imports or deletes png icons
        /// and rebinds the list.
        /// </summary>
        internal class EditTypeListForm : iForm {
            public static EditTypeListForm Instance { get; private set; }
            static Point s_LastLoc = Point.Empty;

            /// <summary>
            /// Any open EditTypeForm is told not to reopen a list when it closes, so only the list
            /// created here ends up showing.
            /// </summary>
            public static void ShowForm() {
                if (EditTypeForm.Instance != null) {
                    EditTypeForm.Instance.OpenListFormOnClose = false;
                    EditTypeForm.Instance.Close();
                }

                if (Instance != null)
                    Instance.Close();

                var form = new EditTypeListForm(null);
                form.ShowDialog();
            }

            static iPen SelectionPen = new iPen(new iColor(iColors.Orange, iColors.Orange_Dark), 7);

            public TypeOption LstSelectionOnOpen = null;

            ScrollableListBox<TypeOption> LstTypes;

            iButton BtnAdd, BtnEdit, BtnOptions;

            /// <summary>
            /// Null when nothing is selected, and also when the "(none added)" placeholder is
            /// selected, because its value is null.
            /// </summary>
            public TypeOption SelectedType {
                get { return this.LstTypes.SelectedItemValue; }
            }

            public EditTypeListForm(IForm owner)
                : base(owner) {
                Construct();

            }

            /// <summary>
            /// Four buttons share 480 pixels with five 7-pixel gaps. col4width = (480 - 35) / 4 =
            /// 111. col1 = 480 - 35 - 444 = 1 is the pixel lost to integer division, and it goes to
            /// the Import button so the row fills the width.
            /// </summary>
            private void Construct() {
                int x = s_LastLoc.X;
                int y = s_LastLoc.Y;
                this.TitlebarHeight += 10;
                base.ConfigureMoveableDialog(x, y, 480, 480, "Custom Type Definitions:");

                int btnHeight = iButton.StandardHeight;
                int btnTop = this.Height - (btnHeight + 6);
                // Used as the bottom of the list box, 5 pixels above the button row.
                int rightEdge = btnTop - 5;
                const int SPACING = 7;

                int btnLeft = SPACING - 1;
                int col4width = (480 - (SPACING * 5)) / 4;
                int col1 = 480 - SPACING * 5 - (col4width * 4);
                this.BtnAdd = AddButton("Add", btnLeft, btnTop, col4width, BtnAdd_Click);
                btnLeft = this.BtnAdd.Right + SPACING;
                this.BtnEdit = AddButton("Edit", btnLeft, btnTop, col4width, BtnEdit_Click);
                this.BtnEdit.Highlighted = true;
                btnLeft = this.BtnEdit.Right + SPACING;
                this.BtnOptions = AddButton("Import", btnLeft, btnTop, col4width + col1, BtnOptions_Click);

                btnLeft = this.BtnOptions.Right + SPACING;
                var BtnClose = AddButton("Close", btnLeft, btnTop, col4width, BtnClose_Click);
                BtnClose.Highlighted = true;
                iControl.SetFontDependencies(this.BtnAdd, this.BtnEdit, this.BtnOptions, BtnClose);

                this.LstTypes = new ScrollableListBox<TypeOption>(this, 5, this._titleBar.Bottom + 2, this.Width - 10, rightEdge - this._titleBar.Bottom - 2);
                this.LstTypes.HighlightOutline = SelectionPen;
                this.LstTypes.SelectedIndexChanged += LstWaypoints_SelectedIndexChanged;
                this.LstTypes.SelectedItemConfirmed += LstWaypoints_SelectedItemConfirmed;

                this.MainScrollPanel = LstTypes;

                _OnConstruct();
            }

            protected override void _OnShown() {
                Instance = this;
                base._OnShown();
            }

            /// <summary>
            /// Instance is cleared only if it still points at this form, so closing an older form
            /// does not drop a newer one.
            /// </summary>
            protected override void _OnClosed() {
                if (Instance == this) {
                    Instance = null;
                }
                base._OnClosed();
            }

            /// <summary>
            /// Closes the list, then opens a blank EditTypeForm on the next tick.
            /// </summary>
            private void BtnAdd_Click(iControl arg1, Point arg2) {
                this.Close();
                Platform.Instance.ExecuteOnNextTick(delegate {
                    var ex = new EditTypeForm(null, null);
                    ex.Show();
                });
            }

            private void BtnEdit_Click(iControl arg1, Point arg2) {
                _HandleEdit();
            }

            private void BtnClose_Click(iControl arg1, Point arg2) {
                this.iDialogResult = iDialogResult.Cancel;
                this.Close();
            }

            protected override void _OnClosing() {
                s_LastLoc = this.Location;
                base._OnClosing();
            }
            bool _isEmpty;
            /// <summary>
            /// Closes competing forms, centres on the app form, binds the list, and selects
            /// LstSelectionOnOpen or the first row. For a preselected type, the scrollbar moves to
            /// that row's control top so it is in view. Exceptions are logged and showing
            /// continues.
            /// </summary>
            protected override bool _OnShowing() {
                iForm.CloseCompetingForms(
                    EditTypeForm.Instance,
                    EditCustomWaypointForm.Instance,
                    CustomWaypointListForm.Instance
                );
                try {
                    CurrentState.AppForm.CenterChildForm(this);
                    BindList();
                    if (this.LstSelectionOnOpen != null) {
                        this.LstTypes.SelectedIndex = LstTypes.IndexOf(this.LstSelectionOnOpen);
                        if (this.LstTypes.SelectedItem != null) {
                            this.LstTypes.Scrollbar.Value = this.LstTypes.SelectedItem.Control.Top;
                        }
                    } else {
                        this.LstTypes.SelectedIndex = 0;
                    }
                } catch (Exception ex) {
                    Log.ErrorLimited("SelectInstrument.EventHandler() - exception: {0}", ex);
                }
                return base._OnShowing();
            }

            /// <summary>
            /// Rebuilds the rows in name order. Names come from List and each row's value is
            /// fetched from Table, so both must hold the same names; Table[typeName] throws on a
            /// name missing from Table. An empty list gets a null-valued placeholder row.
            /// </summary>
            private void BindList() {
                this.LstTypes.ClearControls();

                var list = new List<string>(TypeOption.List.Count);
                foreach (var type in TypeOption.List) {
                    list.Add(type.Name);
                }
                list.Sort();

                foreach (var typeName in list) {
                    var type = TypeOption.Table[typeName];
                    var item = this.LstTypes.AddItem(type.Name, type);
                    item.OnDrawn = LstBoxControl_OnDrawn;
                    // Leaves a square at the left of each row for LstBoxControl_OnDrawn to paint
                    // the icon.
                    item.TextIndent = item.Height;
                }
                // Recorded for _SetButtonEnables.
                _isEmpty = (TypeOption.List.Count == 0);
                if (_isEmpty) {
                    this.LstTypes.AddItem("(none added)", null);
                }
                this.LstTypes.RefreshControls();

                _SetButtonEnables();
            }

            /// <summary>
            /// Paints the row's type icon centred in the indent. The handler is set only on rows
            /// with a real type, so the null-valued placeholder never reaches it.
            /// </summary>
            private void LstBoxControl_OnDrawn(iControl ctrl, Graphics g, Bitmap b, Point loc) {
                var item = ctrl.Tag as ScrollableListBox<TypeOption>.ListItem;
                var image = item.Value.Icon.Image.Bitmap;
                int iconPad = (ctrl.Height - image.Height) >> 1;
                int left = ctrl.Left + loc.X + iconPad;
                int top = ctrl.Top + loc.Y + iconPad;
                var rect = new Rectangle(left, top, image.Width, image.Height);
                g.DrawImage(image, rect, true);
            }

            /// <summary>
            /// Edit is enabled only while a real type is selected. The panel is redrawn only when
            /// one of the compared states differs, which avoids a redraw on every selection change.
            /// </summary>
            private void _SetButtonEnables() {
                bool status = (this.SelectedType != null);
                if (status != this.BtnEdit.Enabled
                    || this.BtnOptions.Enabled == _isEmpty
                    || this.BtnAdd.Highlighted != _isEmpty
                    ) {
                    this.BtnEdit.Enabled = status;
                    this.DrawnPanel.Draw("Button Enables Toggled");
                }
            }
            /// <summary>
            /// Confirming a row, as with a double tap, behaves like the Edit button.
            /// </summary>
            private void LstWaypoints_SelectedItemConfirmed(ScrollableListBox<TypeOption> obj) {
                _HandleEdit();
            }

            private void LstWaypoints_SelectedIndexChanged(ScrollableListBox<TypeOption> listbox) {
                _SetButtonEnables();
            }

            /// <summary>
            /// With no custom icons yet, this goes straight to import. Otherwise a menu offers
            /// import or deletion of imported icons.
            /// </summary>
            private void BtnOptions_Click(iControl button, Point mousePos) {
                if ( !TypeOption.HasCustomIcons) {
                    _ImportCustomIcons(Coordinate.Null, mousePos, null);
                } else {
                    var menu = new PopupMenu("Custom Type Options", Coordinate.Null, mousePos, this);
                    menu.AddItem("Import Custom Icons", null, _ImportCustomIcons);
                    if (TypeOption.HasCustomIcons) {
                        menu.AddItem("Delete Imported Icons", null, _DeleteCustomIcons);
                    }
                    menu.Show();
                }
            }

            /// <summary>
            /// Icons may have changed, so every location's label is marked for redraw.
            /// </summary>
            private void _RefreshAllCWP() {
                foreach ( var loc in Controller.Instance.All) {
                    loc.IsRenderedLabelDirty = true;
                }
            }

            /// <summary>
            /// Looks for png files in ImportFolder + "Icons/" and shows instructions if there are
            /// none. The user ticks files in a checkbox dialog. Each ticked file is copied into
            /// FolderPath, overwriting any file of the same name. Then the types file is saved, and
            /// if anything was imported the list is rebound and redrawn.
            /// </summary>
            private void _ImportCustomIcons(Coordinate coord, Point mouseLoc, object tag) {
                try {
                    var iconFolder = ImportFolder + "Icons/";
                    string[] files = null;
                    if (Directory.Exists(iconFolder)) {
                        files = Directory.GetFiles(iconFolder, "*.png");
                    }
                    if (files == null || files.Length == 0) {
                        iMessageBox.ShowModal(this,
                            "To import custom waypoint Icons, you should put these new icons in 'png' format into folder path:" +
                                "\n   " + iconFolder +
                                "\n\nAcceptable icon sizes range from size 4x4 pixels up to 36x36 pixels.",

                            "Custom Icons Not Found",
                            iMessageBox.Buttons.OK);
                        return;
                    }
                    // baseNames, files and selections are parallel arrays, so index ii ties a tick
                    // back to its source path.
                    var baseNames = new string[files.Length];
                    int ix = 0;
                    foreach (var filepath in files) {
                        var basename = filepath.GetBaseFileNameFromPath();
                        baseNames[ix++] = basename;
                    }
                    // Filled in by the checkbox dialog. Entries still false after it returns mean
                    // "not selected".
                    var selections = new bool[files.Length];
                    var dlg = new CheckBoxListForm(this, "Select Custom Icons to Import", "Import", true, baseNames, selections);
                    dlg.ShowDialog();
                    int countDirty = 0;
                    for (int ii = 0; ii < selections.Length; ii++) {
                        if (selections[ii]) {
                            countDirty++;
                            var basename = baseNames[ii];
                            var src = files[ii];
                            // Copied into FolderPath so _InitIcons registers it as a custom icon
                            // on the next start.
                            var dest = FolderPath + basename + ".png";
                            File.Copy(src, dest, true);
                            // A known icon name keeps its IconDef and only swaps the image, so
                            // every type already pointing at that IconDef shows the new image.
                            if (TypeOption.Icons.TryGetValue(basename, out var icon)) {
                                icon.Image = new AlphaBitmap(dest, false, false);
                                icon.IsCustom = true;
                            } else {
                                // A new icon name registers the icon and, unless a type of that
                                // name exists, a type named after it. An existing type of that
                                // name is linked to the new IconDef only if its icon basename
                                // already matched.
                                icon = new TypeOption.IconDef(basename, dest, true);
                                TypeOption.Icons.Add(basename, icon);
                                if (!TypeOption.Table.TryGetValue(basename, out var type)) {
                                    type = new TypeOption(basename, basename);
                                    TypeOption.Table.Add(basename, type);
                                    TypeOption.List.Add(type);
                                } else {
                                    if (type.Icon.Basename == basename) {
                                        type.Icon = icon;
                                    }
                                }
                            }
                        }
                    }
                    TypeOption.SaveList();
                    if (countDirty > 0) {
                        TypeOption.HasCustomIcons = true;

                        _RefreshAllCWP();
                        BindList();
                        this.LstTypes.PresentationNeedsRefreshed = true;
                        this.LstTypes.Draw("Types Imported");
                    }

                } catch (Exception ex) {
                    Log.Error("CWP.Types.Import() - exception: {0}", ex);
                }
            }


            /// <summary>
            /// Lists png files in FolderPath, which holds the imported icons, and deletes the
            /// ticked ones. A name that matches a bundled default icon reverts that IconDef to the
            /// bundled image. Any other name unregisters the icon, removes types that use it, and
            /// resets their locations to the default type.
            /// </summary>
            private void _DeleteCustomIcons(Coordinate coord, Point mouseLoc, object tag) {
                try {
                    var iconFolder = FolderPath;
                    string[] files = null;
                    if (Directory.Exists(iconFolder)) {
                        files = Directory.GetFiles(iconFolder, "*.png");
                    }
                    if (files == null || files.Length == 0) {
                        iMessageBox.ShowModal(null,
                            "No imported icons were found in path:" +
                                "\n   " + iconFolder,

                            "Custom Icons Not Found",
                            iMessageBox.Buttons.OK);
                        Log.Error("CWP.DeleteCustom() - found none: {0}", iconFolder);
                        return;
                    }
                    var baseNames = new string[files.Length];
                    int ix = 0;
                    foreach (var filepath in files) {
                        var basename = filepath.GetBaseFileNameFromPath();
                        baseNames[ix++] = basename;
                    }
                    var selections = new bool[files.Length];
                    var dlg = new CheckBoxListForm(this, "Select Custom Icons to Delete", "Delete", true, baseNames, selections);
                    dlg.ShowDialog();

                    // Matching types are collected first, because TypeOption.List cannot be
                    // changed while it is being enumerated.
                    var pendingRemovalTypes = new List<TypeOption>();

                    // defaultNames follows the same order as defaultIcons, so an index found by
                    // name gives the bundled file path.
                    IList<string> defaultIcons = TypeOption.GetDefaultIconFiles();
                    var defaultNames = new List<string>(defaultIcons.Count);
                    foreach (var defaultIcon in defaultIcons) {
                        var basename = defaultIcon.GetBaseFileNameFromPath();
                        defaultNames.Add(basename);
                    }

                    int count = 0;
                    for (int ii = 0; ii < selections.Length; ii++) {
                        if (selections[ii]) {
                            count++;
                            var basename = baseNames[ii];
                            var filepath = files[ii];
                            filepath.TryDeleteFile();

                            int ixFound = defaultNames.IndexOf(basename);
                            if (ixFound >= 0) {
                                var defaultPath = defaultIcons[ixFound];

                                if (TypeOption.Icons.TryGetValue(basename, out var icon)) {
                                    icon.IsCustom = false;
                                    icon.Image = new AlphaBitmap(defaultPath, false, false);
                                }
                            } else {
                                TypeOption.Icons.Remove(basename);
                                foreach (var type in TypeOption.List) {
                                    if (type.IconFilename == basename) {
                                        pendingRemovalTypes.Add(type);
                                    }
                                }
                                foreach (var type in pendingRemovalTypes) {
                                    TypeOption.List.Remove(type);
                                    TypeOption.Table.Remove(type.Name);
                                    foreach ( var loc in Controller.Instance.All ) {
                                        if ( loc.IconType == type) {
                                            loc.IconType = TypeOption.DefaultType;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The types file is saved and the list rebuilt only when at least one icon was
                    // ticked.
                    if (count > 0) {
                        TypeOption.SaveList();
                        _RefreshAllCWP();
                        BindList();
                        this.LstTypes.PresentationNeedsRefreshed = true;
                        this.LstTypes.Draw("Types Deleted");
                    }

                } catch (Exception ex) {
                    Log.Error("CWP.Types.Delete() - exception: {0}", ex);
                }
            }

            /// <summary>
            /// The selected value is captured before Close. A new EditTypeForm opens with it on the
            /// next tick. The placeholder row's null value gives an Add form.
            /// </summary>
            private void _HandleEdit() {
                try {
                    var index = this.LstTypes.SelectedIndex;
                    var ct = this.LstTypes.SelectedItemValue;

                    // Close this form and open the edit form...
                    this.Close();
                    Platform.Instance.ExecuteOnNextTick(delegate {
                        var ex = new EditTypeForm(null, ct);
                        ex.Show();
                    });

                } catch (Exception ex) {
                    Log.ErrorLimited("CustomLocationsLisForm.EventHandler() - exception: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Quadtree over locations. A leaf holds its own list. An inner node has up to four
        /// children covering quarters of its MBR, and an empty quarter stays null.
        /// </summary>
        [Serializable]
        public class Quad : IBinSerializable {
            public GeoRectangle MBR;
            public List<CustomLocation> CustomLocations;

            public Quad SubQuad1;
            public Quad SubQuad2;
            public Quad SubQuad3;
            public Quad SubQuad4;

            public Quad() { }

            public Quad(GeoRectangle mbr) {
                MBR = mbr;
            }

            /// <summary>
            /// Linear scan keeping locations whose coordinate the rectangle reports as contained.
            /// </summary>
            private List<CustomLocation> FindWithinMBR(List<CustomLocation> locations, GeoRectangle mbr) {
                var subLocs = new List<CustomLocation>();
                foreach (var loc in locations) {
                    if (mbr.ContainsCoord(loc.Location)) {
                        subLocs.Add(loc);
                    }
                }
                return subLocs;
            }

            /// <summary>
            /// Splits while there are more than maxPerQuad locations, unless they all share one
            /// coordinate: identical points always land in the same quarter, so splitting them
            /// would never stop. Otherwise a non-empty list becomes this node's leaf list, stored
            /// as the same list object. An empty input leaves the node with neither list nor
            /// children.
            /// </summary>
            public void SplitIfNeeded(List<CustomLocation> locations, int maxPerQuad) {
                if (locations.Count > maxPerQuad && !locations.TrueForAll(l => l.Location == locations[0].Location)) {

                    // Midpoints come from halving the span in base units. For example, latitudes
                    // 40° to 42° give a midpoint of 41°.
                    Coordinate1
                        minLat = MBR.MinCoordinate.Latitude,
                        maxLat = MBR.MaxCoordinate.Latitude,
                        midLat = minLat + Coordinate1.FromBaseUnits((maxLat - minLat).BaseUnits / 2);
                    Coordinate1
                        minLon = MBR.MinCoordinate.Longitude,
                        maxLon = MBR.MaxCoordinate.Longitude,
                        midLon = minLon + Coordinate1.FromBaseUnits((maxLon - minLon).BaseUnits / 2);
                    GeoRectangle mbr;

                    List<CustomLocation> subLocs;
                    Quad subQuad;

                    // SubQuad1 is the low-latitude, low-longitude quarter, 2 low latitude and high
                    // longitude, 3 high latitude and low longitude, 4 high in both. Each is
                    // created and recursed into only when it contains locations.
                    mbr = new GeoRectangle(new Coordinate(minLat, minLon), new Coordinate(midLat, midLon));
                    subLocs = FindWithinMBR(locations, mbr);
                    if (subLocs.Count > 0) {
                        subQuad = new Quad(mbr);
                        subQuad.SplitIfNeeded(subLocs, maxPerQuad);
                        this.SubQuad1 = subQuad;
                    }

                    mbr = new GeoRectangle(new Coordinate(minLat, midLon), new Coordinate(midLat, maxLon));
                    subLocs = FindWithinMBR(locations, mbr);
                    if (subLocs.Count > 0) {
                        subQuad = new Quad(mbr);
                        subQuad.SplitIfNeeded(subLocs, maxPerQuad);
                        this.SubQuad2 = subQuad;
                    }

                    mbr = new GeoRectangle(new Coordinate(midLat, minLon), new Coordinate(maxLat, midLon));
                    subLocs = FindWithinMBR(locations, mbr);
                    if (subLocs.Count > 0) {
                        subQuad = new Quad(mbr);
                        subQuad.SplitIfNeeded(subLocs, maxPerQuad);
                        this.SubQuad3 = subQuad;
                    }

                    mbr = new GeoRectangle(new Coordinate(midLat, midLon), new Coordinate(maxLat, maxLon));
                    subLocs = FindWithinMBR(locations, mbr);
                    if (subLocs.Count > 0) {
                        subQuad = new Quad(mbr);
                        subQuad.SplitIfNeeded(subLocs, maxPerQuad);
                        this.SubQuad4 = subQuad;
                    }
                } else if (locations.Count > 0) {
                    this.CustomLocations = locations;
                }
            }

            /// <summary>
            /// Depth-first collection: this node's own list, then children 1 to 4 in order.
            /// </summary>
            public List<CustomLocation> AllData() {
                var data = new List<CustomLocation>();
                AllDataInternal(data);
                return data;
            }

            private void AllDataInternal(List<CustomLocation> data) {
                if (this.CustomLocations != null) {
                    foreach (var loc in CustomLocations) {
                        data.Add(loc);
                    }
                }
                if (this.SubQuad1 != null) {
                    SubQuad1.AllDataInternal(data);
                }
                if (this.SubQuad2 != null) {
                    SubQuad2.AllDataInternal(data);
                }
                if (this.SubQuad3 != null) {
                    SubQuad3.AllDataInternal(data);
                }
                if (this.SubQuad4 != null) {
                    SubQuad4.AllDataInternal(data);
                }
            }

            /// <summary>
            /// Counts nodes, including this one. For example, a root with two leaf children gives
            /// 3.
            /// </summary>
            public int GetQuadCount() {
                return GetCountFromThisQuad(this);
            }

            private int GetCountFromThisQuad(Quad quad) {
                int totalCnt = 0;
                if (quad == null) {
                    totalCnt = 0;
                } else {
                    totalCnt = 1;
                    totalCnt += GetCountFromThisQuad(quad.SubQuad1);
                    totalCnt += GetCountFromThisQuad(quad.SubQuad2);
                    totalCnt += GetCountFromThisQuad(quad.SubQuad3);
                    totalCnt += GetCountFromThisQuad(quad.SubQuad4);
                }
                return totalCnt;
            }

            /// <summary>
            /// Gathers candidates, not exact hits. A leaf adds all its locations without testing
            /// them. An inner node visits only children whose MBR intersects the window. Once the
            /// window encloses a child, that subtree is walked without further tests. Callers must
            /// still filter by exact position.
            /// </summary>
            internal void FindPossibleLocations(LinkedList<CustomLocation> possibleLocations, GeoRectangle mbrWindow, bool isEnclosed) {
                if (this.CustomLocations != null) {
                    foreach (var suldat in CustomLocations) {
                        possibleLocations.AddLast(suldat);
                    }
                } else {
                    if (isEnclosed) {
                        if (this.SubQuad1 != null) {
                            this.SubQuad1.FindPossibleLocations(possibleLocations, mbrWindow, true);
                        }
                        if (this.SubQuad2 != null) {
                            this.SubQuad2.FindPossibleLocations(possibleLocations, mbrWindow, true);
                        }
                        if (this.SubQuad3 != null) {
                            this.SubQuad3.FindPossibleLocations(possibleLocations, mbrWindow, true);
                        }
                        if (this.SubQuad4 != null) {
                            this.SubQuad4.FindPossibleLocations(possibleLocations, mbrWindow, true);
                        }
                    } else {
                        if (this.SubQuad1 != null) {
                            if (this.SubQuad1.MBR.Intersects(mbrWindow)) {
                                this.SubQuad1.FindPossibleLocations(possibleLocations, mbrWindow, mbrWindow.Encloses(SubQuad1.MBR));
                            }
                        }
                        if (this.SubQuad2 != null) {
                            if (this.SubQuad2.MBR.Intersects(mbrWindow)) {
                                this.SubQuad2.FindPossibleLocations(possibleLocations, mbrWindow, mbrWindow.Encloses(SubQuad2.MBR));
                            }
                        }
                        if (this.SubQuad3 != null) {
                            if (this.SubQuad3.MBR.Intersects(mbrWindow)) {
                                this.SubQuad3.FindPossibleLocations(possibleLocations, mbrWindow, mbrWindow.Encloses(SubQuad3.MBR));
                            }
                        }
                        if (this.SubQuad4 != null) {
                            if (this.SubQuad4.MBR.Intersects(mbrWindow)) {
                                this.SubQuad4.FindPossibleLocations(possibleLocations, mbrWindow, mbrWindow.Encloses(SubQuad4.MBR));
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Opens with shared read and a 10000-byte buffer, then reads the root, which reads its
            /// subtrees recursively.
            /// </summary>
            public static Quad Load(string filename) {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 10000)) {
                    var reader = new BinaryReader(fs);
                    var quad = new Quad();

                    quad.BinDeserialize(reader);
                    return quad;
                }
            }

            public static void Save(string filename, Quad locationQuad) {
                using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 10000)) {
                    var writer = new BinaryWriter(fs);
                    locationQuad.BinSerialize(writer);
                    fs.Close();
                }
            }
            public void BinSerialize(BinaryWriter writer) {

            }
            /// <summary>
            /// Binary layout in pre-order: a flag and the MBR; an Int32 count, where -1 means no
            /// leaf list; count entries, each a presence flag and a CustomLocation; then four
            /// flag-prefixed children in order 1 to 4. An absent entry is kept as a null list
            /// element.
            /// </summary>
            public void BinDeserialize(BinaryReader reader) {

                if (reader.ReadBoolean()) {
                    this.MBR = new GeoRectangle();
                    this.MBR.BinDeserialize(reader);
                } else {
                    this.MBR = GeoRectangle.Null;
                }

                int cnt = reader.ReadInt32();
                if (cnt == -1) {
                    this.CustomLocations = null;
                } else {
                    this.CustomLocations = new List<CustomLocation>();
                    this.CustomLocations.Capacity = cnt;
                    for (int ii = 1; ii <= cnt; ii++) {
                        if (reader.ReadBoolean()) {
                            var data = new CustomLocation();
                            data.BinDeserialize(reader);
                            this.CustomLocations.Add(data);
                        } else {
                            this.CustomLocations.Add(null);
                        }
                    }
                }
                if (reader.ReadBoolean()) {
                    this.SubQuad1 = new Quad();
                    this.SubQuad1.BinDeserialize(reader);
                } else {
                    this.SubQuad1 = null;
                }
                if (reader.ReadBoolean()) {
                    this.SubQuad2 = new Quad();
                    this.SubQuad2.BinDeserialize(reader);
                } else {
                    this.SubQuad2 = null;
                }
                if (reader.ReadBoolean()) {
                    this.SubQuad3 = new Quad();
                    this.SubQuad3.BinDeserialize(reader);
                } else {
                    this.SubQuad3 = null;
                }
                if (reader.ReadBoolean()) {
                    this.SubQuad4 = new Quad();
                    this.SubQuad4.BinDeserialize(reader);
                } else {
                    this.SubQuad4 = null;
                }
            }
        }

        /// <summary>
        /// Lazily created singleton. It owns AllGroups, VisibleGroups and the two name tables,
        /// which AddGroup and RemoveGroup keep in step.
        /// </summary>
        public class Controller {
            private static Controller s_Instance;
            public static Controller Instance {
                get {
                    if (s_Instance == null) {
                        s_Instance = new Controller();
                        // Initialize runs after s_Instance is assigned. Code inside it that
                        // reaches Controller.Instance, such as Group naming through
                        // DoesGroupExist, gets this same object instead of building another.
                        s_Instance.Initialize();
                    }
                    return s_Instance;
                }
            }

            /// <summary>
            /// _groupTable holds exact names. _groupTableLowercase holds the same groups under
            /// lowercased names and serves as the case-insensitive fallback.
            /// </summary>
            private Dictionary<string, Group> _groupTable = new Dictionary<string, Group>();
            private Dictionary<string, Group> _groupTableLowercase = new Dictionary<string, Group>();
            public List<Group> AllGroups = new List<Group>();
            /// <summary>
            /// Subset of AllGroups shown on the map, persisted through SaveVisibleGroups.
            /// </summary>
            public List<Group> VisibleGroups = new List<Group>();

            /// <summary>
            /// Exact match first, then lowercase. Returns null when neither table has the name. A
            /// null name makes the Dictionary lookup throw.
            /// </summary>
            public Group GetGroupByName(string groupName) {
                Group group;
                if (!_groupTable.TryGetValue(groupName, out group)) {
                    _groupTableLowercase.TryGetValue(CustomLocation.ToLowerCase(groupName), out group);
                }
                return group;
            }

            public bool DoesGroupExist(string groupName) {
                if (_groupTable.ContainsKey(groupName)) {
                    return true;
                }
                if (_groupTableLowercase.ContainsKey(CustomLocation.ToLowerCase(groupName))) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Yields "Name [count]" lazily for each group. Group.GetNameFromDisplayName reverses
            /// it.
            /// </summary>
            public IEnumerable<string> GetGroupDisplayNames() {
                int groupCount = AllGroups.Count;
                for (int ix = 0; ix < groupCount; ix++) {
                    var group = AllGroups[ix];
                    yield return group.GetDisplayName();
                }
            }

            /// <summary>
            /// Fixes FolderPath and the derived paths, then initializes Settings. This comes before
            /// any group load because DeserializeFromText looks up the size and colour tables.
            /// </summary>
            private Controller() {
                if (CustomLocation.FolderPath == null) {
                    CustomLocation.FolderPath = AppLogic.CustomWaypointsDir ?? (Constants.UserDir + FOLDERNAME);
                }
                CustomLocation.FolderPath = CustomLocation.FolderPath.Replace('\\', '/');
                CustomLocation.DefaultFilePath = CustomLocation.FolderPath + "Default" + FileExt;
                CustomLocation.ImportFolder = CustomLocation.FolderPath + "Import/";
                Settings.Initialize();
            }

            /// <summary>
            /// Subscribes to night-mode and font-size changes, creates the folder and copies the
            /// legacy file the first time, then initializes TypeOption, which must precede loading
            /// because location lines refer to types by name. It then collects group names from the
            /// files, makes sure a Default group exists, reads the visible-group setting and
            /// rebuilds all tables. Exceptions, including Add on a duplicate lowercase name, are
            /// logged and stop loading.
            /// </summary>
            public void Initialize() {
                CurrentState.IsNightModeChanged += CurrentState_IsNightModeChanged;
                Fonts.UserSelectedSizeChanged += Fonts_UserSelectedSizeChanged;
                try {
                    if (!Directory.Exists(CustomLocation.FolderPath)) {
                        Log.Warn("CustomLocation Folder not found - creating it: {0}", CustomLocation.FolderPath);
                        Directory.CreateDirectory(CustomLocation.FolderPath);
                        var oldFilepath = Constants.UserDir + _Old_FILENAME;
                        if (File.Exists(oldFilepath)) {
                            Log.Warn("Copying old CustomLocations to new location: {0} => {1}", oldFilepath, CustomLocation.DefaultFilePath);
                            File.Copy(oldFilepath, CustomLocation.DefaultFilePath);
                        }
                    }

                    TypeOption.Initialize();

                    string[] allfiles = Directory.GetFiles(CustomLocation.FolderPath, "*" + FileExt);
                    var allgroups = new List<string>(allfiles.Length + 1);
                    foreach (var fullname in allfiles) {
                        // Every occurrence of the extension is removed from the file name. For
                        // example, "Trips.icw" gives "Trips".
                        string appname = fullname.GetFileNameFromPath().Replace(FileExt, "");
                        // Default is placed first so it heads AllGroups and the group menus.
                        if (appname == "Default") {
                            allgroups.Insert(0, appname);
                        } else {
                            allgroups.Add(appname);
                        }
                    }
                    // An empty Default file is written so the group exists on disk.
                    if (!allgroups.Contains("Default")) {
                        // Add an empty "Default" group if one is not defined.
                        allgroups.Insert(0, "Default");
                        var group = new Group("Default");
                        group.Save();
                    }

                    var showgroups = new List<string>();
                    // Setting format: a '+' or '-' flag character, then names joined by '|'. For
                    // example, "+Default|Trips" makes Default and Trips visible, and a value of
                    // length 1 or less gives none.
                    if (CurrentState.Settings.ShowCustomLocationsOnMap.Length > 1) {
                        showgroups.AddRange(CurrentState.Settings.ShowCustomLocationsOnMap.Substring(1)
                            .Split('|'));
                    }

                    this.AllGroups.Clear();
                    this._groupTable.Clear();
                    this._groupTableLowercase.Clear();
                    this.VisibleGroups.Clear();
                    foreach (var groupname in allgroups) {
                        var group = new Group(groupname);
                        // A group is registered when its file loaded, or when it is Default even
                        // if loading failed.
                        if (group.Load() || groupname == "Default") {
                            AllGroups.Add(group);
                            _groupTable.Add(groupname, group);
                            _groupTableLowercase.Add(CustomLocation.ToLowerCase(groupname), group);

                            if (showgroups.Contains(groupname)) {
                                group.IsVisible = true;
                                VisibleGroups.Add(group);
                            }
                        }
                        // Group.Default points at the group named Default whether or not it was
                        // registered.
                        if (group.Name == "Default") {
                            Group.Default = group;
                        }
                    }

                } catch (Exception ex) {
                    Log.Error("CustomLocation.Controller.Initialize() - failed!: {0}, {1}, {2}",
                        CustomLocation.FolderPath, CustomLocation.DefaultFilePath, ex);
                }
            }

            /// <summary>
            /// Label images depend on the font size and night mode, so both events mark every label
            /// dirty.
            /// </summary>
            private void Fonts_UserSelectedSizeChanged() {
                this.SetAllDirty();
            }

            private void CurrentState_IsNightModeChanged() {
                this.SetAllDirty();
            }

            public void SetAllDirty() {
                foreach (var cl in this.All) {
                    cl.IsRenderedLabelDirty = true;
                }
            }

            private StringBuilder _sb = new StringBuilder();
            /// <summary>
            /// Writes the flag then the visible names joined by '|', and saves settings. For
            /// example, Default and Trips visible with locations shown gives "+Default|Trips". No
            /// visible groups gives just "+" or "-".
            /// </summary>
            public void SaveVisibleGroups() {
                _sb.Length = 0;
                foreach (Group group in VisibleGroups) {
                    if (_sb.Length > 0) {
                        _sb.Append("|");
                    }
                    _sb.Append(group.Name);
                }
                char flagchar = (CurrentState.Settings.AreCustomLocationsShown) ? '+' : '-';
                CurrentState.Settings.ShowCustomLocationsOnMap = flagchar + _sb.ToString();
                CurrentState.Settings.Save();
            }

            /// <summary>
            /// Returns an already visible group as is. Otherwise it looks the name up (with the
            /// case-insensitive fallback), marks the group visible, appends it and persists the
            /// change. An unknown name logs a warning and returns null.
            /// </summary>
            public Group ShowGroup(string name) {
                var visGroup = GetVisibleGroup(name);
                if (visGroup == null) {
                    visGroup = GetGroupByName(name);
                    if (visGroup != null) {
                        visGroup.IsVisible = true;
                        VisibleGroups.Add(visGroup);
                        SaveVisibleGroups();
                    } else {
                        Log.Warn("CustomLocation.Controller.ShowGroup(): name not found: {0}", name);
                    }
                }
                return visGroup;
            }

            /// <summary>
            /// Needs the exact name, since GetVisibleGroup compares names exactly. A hidden or
            /// unknown group only logs a warning.
            /// </summary>
            public void HideGroup(string name) {
                var visGroup = GetVisibleGroup(name);
                if (visGroup != null) {
                    visGroup.IsVisible = false;
                    VisibleGroups.Remove(visGroup);
                    SaveVisibleGroups();
                } else {
                    Log.Warn("CustomLocation.Controller.HideGroup() - not found: {0}", name);
                }
            }

            /// <summary>
            /// Appends without a duplicate check, and the indexers overwrite existing table
            /// entries. The Group.Name setter uses this after RemoveGroup when re-adding a renamed
            /// group.
            /// </summary>
            public void AddGroup(Group group) {
                AllGroups.Add(group);
                _groupTable[group.Name] = group;
                _groupTableLowercase[CustomLocation.ToLowerCase(group.Name)] = group;
            }

            /// <summary>
            /// Returns an existing group, including a case-insensitive match. A new group may be
            /// renamed to "Group #n" by name validation, so the tables are keyed by group.Name.
            /// Nothing is written to disk here.
            /// </summary>
            public Group AddGroup(string groupName) {
                var group = GetGroupByName(groupName);
                if (group == null) {
                    group = new Group(groupName);
                    groupName = group.Name;

                    AllGroups.Add(group);
                    _groupTable[group.Name] = group;
                    _groupTableLowercase[CustomLocation.ToLowerCase(group.Name)] = group;
                }
                return group;
            }

            /// <summary>
            /// Ignores empty names and Default. It removes the table entries under the given name,
            /// hides the group and persists that, deletes the group file, and resets
            /// LastEditedGroupName if it pointed here. The Name setter calls this while the old
            /// name is still set, so the old file is the one deleted.
            /// </summary>
            public void RemoveGroup(string groupName) {
                if (string.IsNullOrEmpty(groupName)) { return; }
                if (groupName == Group.DefaultName) { return; }
 
                Group group = GetGroupByName(groupName);
                if (group != null) {
                    _groupTable.Remove(groupName);
                    _groupTableLowercase.Remove(CustomLocation.ToLowerCase(groupName));
                    AllGroups.Remove(group);
                    if (group.IsVisible && VisibleGroups.Contains(group)) {
                        VisibleGroups.Remove(group);
                        SaveVisibleGroups();
                    }
                    group.Delete();
                    if (Group.LastEditedGroupName == group.Name) {
                        Group.LastEditedGroupName = "Default";
                    }
                }
            }

            /// <summary>
            /// Null or empty names return null instead of creating a group.
            /// </summary>
            public Group GetOrCreateGroup(string name) {
                Group group = GetGroupByName(name);
                if (group == null && !string.IsNullOrEmpty(name)) {
                    group = AddGroup(name);
                }
                return group;
            }

            /// <summary>
            /// Exact, case-sensitive name match against the visible list only.
            /// </summary>
            public Group GetVisibleGroup(string name) {
                foreach (Group group in VisibleGroups) {
                    if (group.Name == name) {
                        return group;
                    }
                }
                return null;
            }

            public int AllCount() {
                int total = 0;

                foreach (Group group in this.AllGroups) {
                    total += group.Locations.Count;
                }
                return total;
            }

            /// <summary>
            /// Lazily walks every group's list. Adding or removing locations while it is being
            /// enumerated makes the List enumerator throw.
            /// </summary>
            public IEnumerable<CustomLocation> All {
                get {
                    foreach (Group group in this.AllGroups) {
                        foreach (var location in group.Locations) {
                            yield return location;
                        }
                    }
                }
            }

            /// <summary>
            /// Yields `first` if given. When includeTemp is set and a waypoint edit form is open,
            /// it yields that form's temporary location and skips the form's existing location, so
            /// the edited waypoint is seen in its edited state. The group's IsVisible flag is not
            /// checked: membership of VisibleGroups decides.
            /// </summary>
            public IEnumerable<CustomLocation> GetAllVisible(bool includeTemp, CustomLocation first) {
                if (first != null) yield return first;

                if (includeTemp && EditCustomWaypointForm.Instance != null) {
                    var tempLoc = EditCustomWaypointForm.Instance.TempLoc;
                    yield return tempLoc;
                    var CL = EditCustomWaypointForm.Instance.ExistingLoc;
                    foreach (Group group in this.VisibleGroups) {
                        foreach (var location in group.Locations) {
                            if (location != CL) {
                                yield return location;
                            }
                        }
                    }
                } else {
                    foreach (Group group in this.VisibleGroups) {
                        foreach (var location in group.Locations) {
                            yield return location;
                        }
                    }
                }
            }

            public CustomLocation FindClosestLandingInRange(Coordinate searchPoint, Distance radius) {
                return _FindClosestInRange(searchPoint, radius, false, false, true);
            }
            public CustomLocation FindClosestInRange(Coordinate searchPoint, Distance radius) {
                return _FindClosestInRange(searchPoint, radius, false, false, false);
            }

            public CustomLocation FindClosestInRangeSelected(Coordinate searchPoint, Distance radius) {
                return _FindClosestInRange(searchPoint, radius, true, false, false);
            }

            public CustomLocation FindClosestInRangeVisible(Coordinate searchPoint, Distance radius) {
                return _FindClosestInRange(searchPoint, radius, true, true, false);
            }

            /// <summary>
            /// Returns null at once when onlyVisible is set and custom locations are hidden. A
            /// square box from points at the radius due north, east, south and west screens out far
            /// locations cheaply; exact distance is computed only inside it. A location exactly at
            /// the search point wins immediately. Otherwise the nearest within the radius is
            /// returned, or null.
            /// </summary>
            private CustomLocation _FindClosestInRange(Coordinate searchPoint, Distance radius, bool onlySelected, bool onlyVisible, bool onlyLanding) {
                if (onlyVisible && !CurrentState.Settings.AreCustomLocationsShown)
                    return null;

                var geoLocs = new List<Coordinate>();

                // Bearings 0, 90, 180 and 270 give the box's north, east, south and west extents.
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(0)));
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(90)));
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(180)));
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(270)));

                var geoMBR = new GeoRectangle(geoLocs, false);

                CustomLocation closest = null;
                Distance closestDist = Distance.MaxValue;

                var data = onlyVisible ? GetAllVisible(false, null) : All;

                foreach (var cl in data) {
                    if (geoMBR.ContainsCoord(cl.Location)) {
                        if (onlyLanding && !cl.IsLanding)
                            continue;
                        if (cl.Location == searchPoint)
                            return cl;
                        var curDist = Utilities.Geo.FindDistance(cl.Location, searchPoint);
                        if (curDist <= radius && curDist < closestDist) {
                            closestDist = curDist;
                            closest = cl;
                        }
                    }
                }
                return closest;
            }

            /// <summary>
            /// Same box screening as _FindClosestInRange, then keeps every location within the
            /// radius. Each result carries the distance and bearing from the location to the search
            /// point. Results are in enumeration order, not sorted.
            /// </summary>
            public List<SearchResult> GetByLocation(Coordinate searchPoint, Distance radius, int maxResults, bool onlyVisible) {
                var geoLocs = new List<Coordinate>();

                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(0)));
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(90)));
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(180)));
                geoLocs.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(searchPoint, radius, Angle.FromDegrees(270)));

                var geoMBR = new GeoRectangle(geoLocs, false);

                var data = onlyVisible ? GetAllVisible(false, null) : All;

                var found = new List<SearchResult>();
                foreach (var cl in data) {
                    if (geoMBR.ContainsCoord(cl.Location)) {
                        if (Utilities.Geo.FindDistance(cl.Location, searchPoint) <= radius) {
                            var sr = new SearchResult(cl);
                            sr.DistanceDirectionTo = new DistanceBearing(cl.Location, searchPoint);
                            found.Add(sr);
                        }
                    }
                }

                return found;
            }

            /// <summary>
            /// Case-insensitive substring match through ToUpper, so an empty text matches
            /// everything. When an area is given, results outside it are removed afterwards.
            /// </summary>
            public List<SearchResult> GetByText(string text, GeoRectangle? searchArea) {
                text = text.ToUpper();
                var found = new List<SearchResult>();
                foreach (var cl in this.All) {
                    if (cl.Name.ToUpper().Contains(text)) {
                        found.Add(new SearchResult(cl));
                    }
                }

                if (searchArea.HasValue) {
                    var mbr = searchArea.Value;
                    // Iterates backwards so RemoveAt does not shift items that are still
                    // unvisited.
                    for (int ii = found.Count - 1; ii >= 0; ii--) {
                        var sr = found[ii];
                        if (!mbr.ContainsCoord(sr.ObjectLocation)) {
                            found.RemoveAt(ii);
                        }
                    }
                }

                return found;
            }

        }

        /// <summary>
        /// Adapts a CustomLocation to the navigation search result interface, with empty city and
        /// state.
        /// </summary>
        public class SearchResult : NavDB.GeoSearchable {
            public CustomLocation CustomLocation;

            public SearchResult(CustomLocation location) {
                this.CustomLocation = location;
            }

            public override string ObjectCity {
                get {
                    return "";
                }
            }

            /// <summary>
            /// Names of 10 or more characters become their first 8 plus "..". For example,
            /// "Lakeside Strip" gives "Lakeside..", while a 9-character name is kept whole.
            /// </summary>
            public override string ObjectShortName {
                get {
                    string shortname = this.CustomLocation.Name;
                    if (shortname.Length >= 10) {
                        shortname = shortname.Substring(0, 8) + "..";
                    }
                    return shortname;
                }
            }

            /// <summary>
            /// The "UWP_" prefix keeps these codes apart from other search codes. ObjectCodeMatches
            /// also requires the full code to be equal.
            /// </summary>
            public override string ObjectCode {
                get {
                    return "UWP_" + this.CustomLocation.Name;
                }
            }

            public override bool ObjectCodeMatches(string code) {
                return code.StartsWith("UWP_") && code == this.ObjectCode;
            }

            public override Coordinate ObjectLocation {
                get {
                    return this.CustomLocation.Location;
                }
            }

            public override string ObjectName {
                get {
                    return CustomLocation.Name;
                }
            }

            public override bool ObjectNameMatches(string name) {
                return this.CustomLocation.Name == name;
            }

            public override string ObjectState {
                get {
                    return "";
                }
            }

            /// <summary>
            /// Fixed object type code for custom locations.
            /// </summary>
            public override string ObjectType {
                get {
                    return "CL";
                }
            }
        }

        internal class TypeOption : IComparable<TypeOption> {
            string _name;
            public string Name {
                get {
                    return _name;
                }
                // IsLanding is recomputed only when the name changes, with a case-sensitive suffix
                // check. For example, "Private Airport" is a landing type, while "Airports" and
                // "airport" are not.
                set {
                    if (_name != value) {
                        _name = value;
                        IsLanding = _name != null && (_name.EndsWith("Airport") || _name.EndsWith("Landing"));
                    }
                }
            }

            public IconDef Icon;

            private static StringBuilder _sb = new StringBuilder();
            /// <summary>
            /// Written as the first line of the types file.
            /// </summary>
            public const string FormatVersion = "1002";

            /// <summary>
            /// The basename of the bound icon. _DeleteCustomIcons matches types by it.
            /// </summary>
            public string IconFilename {
                get {
                    return Icon.Basename;
                }
            }
            public bool IsLanding {
                get;
                private set;
            }

            public TypeOption(string name)
                : this(name, name) {
            }

            /// <summary>
            /// Resolves the icon by name in Icons and falls back to DefaultIcon, so Icons must be
            /// filled first. For example, ("Tower", "Radio") binds the "Radio" icon if one is
            /// registered.
            /// </summary>
            public TypeOption(string name, string icon) {
                this.Name = name;
                if (!TypeOption.Icons.TryGetValue(icon, out this.Icon)) {
                    this.Icon = DefaultIcon;
                }
            }

            /// <summary>
            /// For example, a type "Tower" on icon "Radio" gives "Icon[Tower =&gt; Radio]". A type
            /// on its own-named icon gives "Icon[Tower]".
            /// </summary>
            public override string ToString() {
                if (Name == IconFilename) {
                    return "Icon[" + Name + "]";
                } else {
                    return "Icon[" + Name + " => " + IconFilename + "]";
                }
            }

            /// <summary>
            /// An icon entry: file basename, whether it came from the user's folder, and its image.
            /// A null path builds a 1x1 bitmap under the base name as a placeholder.
            /// </summary>
            internal class IconDef {
                public string Basename;
                public bool IsCustom;
                public AlphaBitmap Image;
                public IconDef(string baseName, string filepath, bool isCustom) {
                    Basename = baseName;
                    IsCustom = isCustom;
                    if (filepath != null) {
                        Image = new AlphaBitmap(filepath);
                    } else {
                        Image = new AlphaBitmap(baseName, 1, 1);
                    }
                }

                public override string ToString() {
                    return "Icon[" + this.Basename + ", " + Image.Width.ToString() + " x " + Image.Height.ToString() + "]";
                }
            }

            /// <summary>
            /// Keyed by file base name. Custom and bundled icons share this table.
            /// </summary>
            public static Dictionary<string, IconDef> Icons = new Dictionary<string, TypeOption.IconDef>();
            /// <summary>
            /// Set at startup when FolderPath contains png files, and by a successful import.
            /// </summary>
            internal static bool HasCustomIcons = false;

            private static string s_TypeDefFilepath;
            public static IconDef DefaultIcon;
            internal static TypeOption DefaultType;
            internal static TypeOption LastEditedType;
            internal static List<TypeOption> List;
            internal static Dictionary<string,TypeOption> Table;

            /// <summary>
            /// Icons must load first, because TypeOption constructors resolve icons. Saved type
            /// definitions are loaded if possible; otherwise one type per icon is generated and
            /// saved. LastEditedType starts at the default type.
            /// </summary>
            public static void Initialize() {
                s_TypeDefFilepath = CustomLocation.FolderPath + "@Types.ict";
                _InitIcons();
                if ( !_LoadTypesDefs() ) {
                    _CreateDefaultTypeDefs();
                }
                foreach ( var type in List) {
                    var icon = type.Icon;
                }
                LastEditedType = DefaultType;
            }

            /// <summary>
            /// Custom pngs from FolderPath are added before the bundled ones. _AddIcons skips names
            /// already present, so a custom file named like a bundled icon replaces it. If no "Pin"
            /// icon exists, a placeholder becomes the default icon.
            /// </summary>
            private static void _InitIcons() {
                Icons.Clear();
                var files = Directory.GetFiles(CustomLocation.FolderPath, "*.png");
                HasCustomIcons = (files.Length > 0);
                _AddIcons(files, true); // "true" means they are custom.

                var defaultIcons = GetDefaultIconFiles();
                _AddIcons(defaultIcons, false);

                if (!Icons.TryGetValue("Pin", out DefaultIcon)) {
                    Log.Error("Default Icon not found: Pin");
                    DefaultIcon = new IconDef("Default", null, false);
                }

            }

            /// <summary>
            /// Bundled icons are the png files in ImagesDir + "CWP/". They are copied into a list
            /// so positions stay stable for index lookups.
            /// </summary>
            internal static IList<string> GetDefaultIconFiles() {
                var defaultFolder = Constants.ImagesDir + "CWP/";
                var refFiles = new List<string>();
                var files = Directory.EnumerateFiles(defaultFolder, "*.png");
                refFiles.AddRange(files);
                return refFiles;
            }

            private static void _AddIcons(IList<string> iconFiles, bool isCustom) {
                foreach (var filepath in iconFiles) {
                    var basename = filepath.GetBaseFileNameFromPath();
                    if (!TypeOption.Icons.ContainsKey(basename)) {
                        var iconDef = new IconDef(basename, filepath, isCustom);
                        TypeOption.Icons.Add(basename, iconDef);
                    }
                }
            }
            /// <summary>
            /// One type per registered icon, named after it. "Pin" becomes the default, and the
            /// result is saved so the next start loads the file.
            /// </summary>
            private static void _CreateDefaultTypeDefs() {
                List = new List<TypeOption>(Icons.Count);
                Table = new Dictionary<string, TypeOption>(Icons.Count);
                foreach (var kvp in Icons) {
                    var type = new TypeOption(kvp.Key, kvp.Key);
                    List.Add(type);
                    Table.Add(kvp.Key, type);
                }
                _SetDefaultType("Pin");
                SaveList();
            }

            /// <summary>
            /// If the named default is missing, the first List entry becomes the default. An empty
            /// List leaves DefaultType unchanged.
            /// </summary>
            private static void _SetDefaultType(string defaultName) {
                if (!Table.TryGetValue(defaultName, out DefaultType)) {
                    Log.Error("CustomLocation.TypeOption - default name '{0}', not found: {1}", defaultName, List.Count);
                    if (List.Count > 0) {
                        DefaultType = List[0];
                    }
                }
            }

            /// <summary>
            /// Header lines: format version, default type name, count. Then count type lines
            /// follow. Malformed lines are skipped. A parse error, a short file or a duplicate name
            /// throws, is logged, and returns false, and Initialize then regenerates the defaults
            /// and overwrites the file.
            /// </summary>
            private static bool _LoadTypesDefs() {
                if (!File.Exists(s_TypeDefFilepath))
                    return false;
                var reader = new StreamReader(s_TypeDefFilepath);
                try {
                    int formatVersion = int.Parse(reader.ReadLine());
                    var defaultName = reader.ReadLine();
                    int cnt = int.Parse(reader.ReadLine());

                    // Five spare slots beyond the saved count leave room for a few additions
                    // without regrowing.
                    List = new List<TypeOption>(cnt + 5);
                    Table = new Dictionary<string, TypeOption>(cnt + 5);

                    for (int ix = 0; ix < cnt; ix++) {
                        var type = TypeOption.DeserializeFromText(formatVersion, reader);
                        if (type != null) {
                            List.Add(type);
                            Table.Add(type.Name, type);
                        }
                    }
                    _SetDefaultType(defaultName);

                    return true;
                } catch (Exception ex) {
                    Log.Error("LoadCustomLocation.TypeOptions() - failed: {0}, {1}", s_TypeDefFilepath, ex);

                } finally {
                    reader.Close();
                    reader.Dispose();
                }
                return false;
            }

            /// <summary>
            /// Expects "Name|Icon" with an optional third field that is ignored. Fewer than two or
            /// more than three parts logs a warning and returns null. For example, "Tower|Radio"
            /// makes type Tower with the Radio icon. At end of file ReadLine returns null and Split
            /// throws, which the caller catches.
            /// </summary>
            public static TypeOption DeserializeFromText(
                int formatVersion, StreamReader reader) {

                var line = reader.ReadLine();
                var parts = line.Split('|');
                if (parts.Length < 2 || parts.Length > 3) {
                    Log.Warn("CustomLocation.TypeOption.DeserializeFromText() - failed: {0}", line);
                    return null;
                }

                return new TypeOption(parts[0], parts[1]);
            }

            /// <summary>
            /// Sorts List by name, then overwrites the file with version, default name, count and
            /// one line per type. DefaultType must be set, because its Name is written. Write
            /// errors are logged, not rethrown.
            /// </summary>
            public static void SaveList() {
                TypeOption.List.Sort();
                var writer = new StreamWriter(s_TypeDefFilepath, false);
                try {
                    writer.WriteLine(TypeOption.FormatVersion);
                    writer.WriteLine(DefaultType.Name);
                    writer.WriteLine(TypeOption.List.Count);

                    foreach (var type in TypeOption.List) {
                        type.SerializeToText(writer);
                    }
                } catch (Exception ex) {
                    Log.Error("SaveCustomLocations() - failed: {0}, {1}", s_TypeDefFilepath, ex);
                } finally {
                    writer.Close();
                    writer.Dispose();
                }
            }

            public void SerializeToText(StreamWriter writer) {
                var str = _SerializeToText(this.Name, this.Icon.Basename);
                writer.WriteLine(str);
            }

            /// <summary>
            /// Unlike the location serializer, '|' is removed from each value here, not replaced.
            /// For example, "A|B" is written as "AB".
            /// </summary>
            private string _SerializeToText(params string[] values) {
                _sb.Length = 0;
                foreach (string val in values) {
                    if (_sb.Length > 0) {
                        _sb.Append('|');
                    }
                    if (val.Contains("|")) {
                        _sb.Append(val.Replace("|", ""));
                    } else {
                        _sb.Append(val);
                    }
                }
                return _sb.ToString();
            }

            static List<string> s_ListNames = new List<string>();

            /// <summary>
            /// Returns one shared list, cleared and refilled in sorted order on each call, so a
            /// list obtained earlier changes as well.
            /// </summary>
            internal static List<string> GetListNames() {
                if ( s_ListNames == null) {
                    s_ListNames = new List<string>(TypeOption.List.Count);
                }
                s_ListNames.Clear();
                TypeOption.List.Sort();
                foreach (var item in TypeOption.List) {
                    s_ListNames.Add(item.Name);
                }
                return s_ListNames;
            }
            /// <summary>
            /// Null when the name is not registered.
            /// </summary>
            internal static IconDef GetIcon(string name) {
                TypeOption.Icons.TryGetValue(name, out var icon);
                return icon;
            }

            /// <summary>
            /// Compares names only, so List.Sort orders types alphabetically by name.
            /// </summary>
            int IComparable<TypeOption>.CompareTo(TypeOption other) {
                return this.Name.CompareTo(other.Name);
            }
        }

        /// <summary>
        /// A named collection of locations backed by FolderPath + Name + FileExt. File layout:
        /// format version, display-mode character, count, then one serialized location per line.
        /// </summary>
        public class Group {
            public const string FormatVersion = "1003";
            public const string DefaultName = "Default";
            /// <summary>
            /// 'T' means text only, 'I' icon only, 'B' both. The getter reports 'T' whenever the
            /// icon is hidden, even if the text is hidden too. The setter turns on both flags for
            /// any character other than 'T' or 'I'.
            /// </summary>
            public char DisplayMode {
                get {
                    if ( !this.ShowIcon) {
                        return 'T';
                    }
                    if (!this.ShowText) {
                        return 'I';
                    }
                    return 'B';
                }
                set {
                    this.ShowIcon = (value != 'T');
                    this.ShowText = (value != 'I');
                }
            }
            public string DisplayModeDesc() {
                if (this.ShowIcon) {
                    if (!this.ShowText) {
                        return "Icon-Only";
                    } else {
                        return "Icon & Text";
                    }
                } else {
                    return "Text-Only";
                }
            }

            /// <summary>
            /// Set by Controller.Initialize to the group named Default.
            /// </summary>
            public static Group Default;

            string _name;

            /// <summary>
            /// Starts at the group count plus one and counts up to the first unused name, checked
            /// case-insensitively. For example, with 3 groups and "Group #4" taken, it returns
            /// "Group #5".
            /// </summary>
            string _FindNextValidDefaultName() {
                int baseNum = CustomLocation.Controller.Instance.AllGroups.Count + 1;
                while (true) {
                    var defaultName = "Group #" + baseNum.ToString();
                    if (!CustomLocation.Controller.Instance.DoesGroupExist(defaultName)) {
                        return defaultName;
                    }
                    baseNum += 1;
                }
            }

            /// <summary>
            /// Invalid names are replaced with the next free "Group #n", and the replacement is
            /// logged.
            /// </summary>
            private string _GetValidName(string name) {
                if (!IsValidName(name)) {
                    string oldname = name;
                    name = _FindNextValidDefaultName();
                    Log.Error("Group created with faulty name: {0} => {1}", oldname, name);
                }
                return name;
            }

            /// <summary>
            /// Renaming: same name is ignored, and Default cannot be renamed. The new name is
            /// validated, the old file deleted, and the group removed from the Controller under the
            /// old name. The name is then assigned, members' GroupName updated, the new file saved,
            /// the group re-added, and visibility restored. RemoveGroup must run before _name
            /// changes, because it works from the old name.
            /// </summary>
            public string Name {
                get { return _name; }
                set {
                    if (value == _name) { return; }

                    if (_name == DefaultName) {
                        Log.Warn("Rejected attempt to rename the Default CustomLocation Group: {0}", _name);
                        return;
                    }
                    value = _GetValidName(value);

                    if (!string.IsNullOrEmpty(_name)) {
                        var oldpath = this.Filepath;
                        try {
                            Utilities.DeleteFile(oldpath);
                        } catch (Exception ex) {
                            Log.Error("Rename CustomLocation.Group() - failed: {0}, {1}, {2}", _name, value, ex);
                        }
                    }

                    // Read before RemoveGroup takes the group out of VisibleGroups. ShowGroup then
                    // adds it back under the new name.
                    var wasVisible = this.IsVisible;
                    CustomLocation.Controller.Instance.RemoveGroup(_name);
                    _name = value;
                    foreach (var loc in Locations) {
                        loc.GroupName = _name;
                    }
                    this.Save();
                    CustomLocation.Controller.Instance.AddGroup(this);
                    if (wasVisible) {
                        CustomLocation.Controller.Instance.ShowGroup(_name);
                    }
                }
            }

            public bool IsVisible = false;

            public bool ShowIcon = true;
            public bool ShowText = true;

            /// <summary>
            /// Load replaces this list with a new one rather than clearing it.
            /// </summary>
            public List<CustomLocation> Locations = new List<CustomLocation>();

            /// <summary>
            /// Only validates the name; nothing is loaded or saved.
            /// </summary>
            public Group(string name) {
                _name = _GetValidName(name);
            }

            public override string ToString() {
                return "Group[" + Name + " = " + Locations.Count.ToString() + "]";
            }

            public static void ShowBadGroupNameWarning(string groupName) {
                iMessageBox.ShowModal(null,
                    "Invalid Group Name: '" + groupName + "'." +
                    "\n\nYou may only use letters, numbers, spaces, apostrophes, underscores, #'s or dashes ('_#-), and the name must contain at least one letter or number.",
                    "Invalid Group Name",
                    iMessageBox.Buttons.OK);
            }

            /// <summary>
            /// Allows printable ASCII (32 to 126) limited to letters, digits, apostrophe, dash,
            /// underscore, space and '#', with at least one letter or digit. For example, "My Trip
            /// #2" passes, while "---", "a/b" and "" fail. The name must not be null.
            /// </summary>
            public static bool IsValidName(string name) {
                bool foundValidLetter = false;
                foreach (char c in name) {
                    if (c < 32 || c > 126)
                        return false;

                    if (char.IsLetter(c) || char.IsDigit(c)) {
                        foundValidLetter = true;
                        continue;
                    }
                    switch (c) {
                        case '\'':
                        case '-':
                        case '_':
                            continue;
                    }
                    switch (c) {
                        case ' ':
                        case '#':
                            continue;
                    }
                    return false;
                }
                return foundValidLetter ? true : false;
            }

            public string GetDisplayName() {
                return this.Name + " [" + this.Locations.Count.ToString() + "]";
            }

            /// <summary>
            /// Strips the last " [" suffix. For example, "Trips [12]" gives "Trips". A string
            /// without the suffix, or with " [" at position 0, comes back unchanged.
            /// </summary>
            public static string GetNameFromDisplayName(string displayName) {
                var groupName = displayName;
                if (displayName != null) {
                    var spaceBracketIndex = displayName.LastIndexOf(" [");
                    if (spaceBracketIndex > 0) {
                        groupName = displayName.Substring(0, spaceBracketIndex);
                    }
                }
                return groupName;
            }

            /// <summary>
            /// Same as Controller.GetAllVisible but limited to this group's locations. IsVisible is
            /// not checked.
            /// </summary>
            public IEnumerable<CustomLocation> GetAllVisible(bool includeTemp, CustomLocation first) {
                if (first != null) yield return first;

                if (includeTemp && EditCustomWaypointForm.Instance != null) {
                    var tempLoc = EditCustomWaypointForm.Instance.TempLoc;
                    yield return tempLoc;
                    var CL = EditCustomWaypointForm.Instance.ExistingLoc;
                    foreach (var location in this.Locations) {
                        if (location != CL) {
                            yield return location;
                        }
                    }
                } else {
                    foreach (var location in this.Locations) {
                        yield return location;
                    }
                }
            }

            /// <summary>
            /// Built from the current Name, so after a rename it points at the new file.
            /// </summary>
            public string Filepath {
                get { return CustomLocation.FolderPath + Name + CustomLocation.FileExt; }
            }

            /// <summary>
            /// The search resumes at the last number handed out. For example, with "#1" and "#2"
            /// taken and _lastAutoID 1, it returns "#3" and remembers 3. It keeps returning "#3"
            /// until a location takes that name. Lower freed numbers are not revisited.
            /// </summary>
            private int _lastAutoID = 1;
            public string GetDefaultLocationName() {
                int autoID = _lastAutoID;

                while (true) {
                    string nextTestName = "#" + autoID.ToString();
                    bool isMatch = false;
                    foreach (var cl in Locations) {
                        if (cl.Name == nextTestName) {
                            isMatch = true;
                            break;
                        }
                    }
                    if (!isMatch) {
                        _lastAutoID = autoID;
                        return nextTestName;
                    } else {
                        autoID += 1;
                    }
                }
            }

            public void Delete() {
                if (File.Exists(this.Filepath)) {
                    Utilities.DeleteFile(this.Filepath);
                }
            }

            /// <summary>
            /// Skips an empty name, then overwrites the file. Values are written as is, so Name and
            /// Description must already be free of '|' (OnEdited ensures this). Write errors are
            /// logged, not rethrown.
            /// </summary>
            public void Save() {
                if (string.IsNullOrEmpty(this.Name))
                    return;

                var fullname = this.Filepath;
                var writer = new StreamWriter(fullname, false);
                try {
                    writer.WriteLine(CustomLocation.Group.FormatVersion);
                    writer.WriteLine(DisplayMode);
                    writer.WriteLine(Locations.Count);
                    foreach (var cl in Locations) {
                        cl.SerializeToText(writer);
                    }

                } catch (Exception ex) {
                    Log.Error("SaveCustomLocations() - failed: {0}, {1}", fullname, ex);
                } finally {
                    writer.Close();
                    writer.Dispose();
                }
            }

            /// <summary>
            /// Returns true when the file parsed. A missing file leaves an empty list and returns
            /// false. A parse error is logged and returns false, possibly with some locations
            /// already read. For example, "1003", "I", "2" and two lines load two locations in
            /// icon-only mode.
            /// </summary>
            public bool Load() {
                var fullName = CustomLocation.FolderPath + Name + CustomLocation.FileExt;

                if (File.Exists(fullName)) {
                    var reader = new StreamReader(fullName);
                    try {
                        int version = int.Parse(reader.ReadLine());
                        int cnt;

                        var mode = 'B';
                        // A first line below 1000 is a legacy count. For example, "5" means five
                        // legacy locations shown text-only, read in the three-line format by
                        // treating the version as 1001.
                        if (version < 1000) {
                            mode = 'T';
                            cnt = version;
                            version = 1001;
                        } else {
                            // Only version 1003 and later carry a display-mode line, whose first
                            // character is used. An empty mode line throws and is caught below.
                            if (version >= 1003) {
                                var park = reader.ReadLine();
                                mode = park[0];
                            }
                            cnt = int.Parse(reader.ReadLine());
                        }
                        this.DisplayMode = mode;
                        Locations = new List<CustomLocation>(cnt + 5);

                        for (int ix = 0; ix < cnt; ix++) {
                            var cl = CustomLocation.DeserializeFromText(version, this.Name, reader);
                            if (cl != null) {
                                Locations.Add(cl);
                            }
                        }
                        return true;

                    } catch (Exception ex) {
                        Log.Error("LoadCustomLocations() - failed: {0}, {1}", fullName, ex);
                    } finally {
                        reader.Close();
                        reader.Dispose();
                    }
                } else {
                    Log.WarnLimited("Custom Waypoints file not found: {0}", fullName);
                    Locations = new List<CustomLocation>(8);
                }
                return false;
            }
            /// <summary>
            /// Name of the group last edited. RemoveGroup resets it to "Default" when that group is
            /// deleted.
            /// </summary>
            public static string LastEditedGroupName = "Default";

        }

        /// <summary>
        /// Before 1002 a location spans three lines: a skipped ID, the coordinate string and the
        /// name, with an empty description and no overrides. From 1002 it is one line:
        /// name|coordinate|type|size|colour|description. Fewer than six parts consumes the line,
        /// logs a warning and returns null. Unknown names leave the override null, which means
        /// default. Extra parts are ignored.
        /// </summary>
        public static CustomLocation DeserializeFromText(int formatVersion, string groupName, StreamReader reader) {
            var customLocation = new CustomLocation();
            customLocation.GroupName = groupName;

            if (formatVersion < 1002) {
                reader.ReadLine(); // skip the ID.
                customLocation.Location = Coordinate.FromSerializedString(reader.ReadLine());
                customLocation.Name = reader.ReadLine();
                customLocation.Description = "";
            } else {
                var line = reader.ReadLine();
                var parts = line.Split('|');
                if (parts.Length < 6 ) {
                    customLocation = null;
                    Log.Warn("CustomLocation.DeserializeFromText() - failed: {0}", line );
                } else {
                    customLocation.Name = parts[0];
                    customLocation.Location = Coordinate.FromSerializedString(parts[1]);
                    if (parts[2] != "") {
                        // TryGetValue writes null on a miss, so an unknown type name reads back as
                        // the default type.
                        TypeOption.Table.TryGetValue(parts[2], out customLocation._iconType);
                    }
                    if (parts[3] != "") {
                        Settings.SizeOptionTable.TryGetValue(parts[3], out customLocation._size);
                    }
                    if (parts[4] != "") {
                        Settings.ColorOptionTable.TryGetValue(parts[4], out customLocation._color);
                    }
                    customLocation.Description = (parts[5] == "") ? "" : parts[5];
                }
            }
            return customLocation;
        }

        /// <summary>
        /// Default values become empty fields, mirroring DeserializeFromText. For example, a
        /// location with only a "Dk Red" colour writes "Name|coord|||Dk Red|description".
        /// </summary>
        public void SerializeToText(StreamWriter writer) {
            var sizeVal = (this.Size == Settings.DefaultSize) ? "" : this.Size.Name;
            var colorVal = (this.Color == Settings.DefaultColor) ? "" : this.Color.Name;
            var typeVal = (this.IconType == TypeOption.DefaultType) ? "" : this.IconType.Name;
            var str = _SerializeToText(this.Name, this.Location.ToSerializedString(), typeVal, sizeVal, colorVal, this.Description);
            writer.WriteLine(str);
        }

        /// <summary>
        /// Joins with '|' and no escaping, so a value containing '|' would shift every later field
        /// when read back.
        /// </summary>
        private string _SerializeToText(params string[] values) {
            _sb.Length = 0;
            foreach (string val in values) {
                if (_sb.Length > 0) {
                    _sb.Append('|');
                }
                _sb.Append(val);
            }
            return _sb.ToString();
        }

        /// <summary>
        /// Only Name and Description are user text. The coordinate and option names come from fixed
        /// formats and tables.
        /// </summary>
        private void _EnsureValidFields() {
            _EnsureValidField(ref this.Name);
            _EnsureValidField(ref this.Description);
        }



        /// <summary>
        /// Replaces each '|' with ':' one at a time. For example, "a|b|c" becomes "a:b:c". Null or
        /// empty strings are left alone.
        /// </summary>
        private void _EnsureValidField(ref string strVal) {
            if (!string.IsNullOrEmpty(strVal)) {
                var index = strVal.IndexOf('|');
                while (index >= 0) {
                    strVal = strVal.Substring(0, index) + ":" + strVal.Substring(index + 1);
                    index = strVal.IndexOf('|');
                }
            }
        }

        public static CustomLocation FindClosest(Coordinate coord) {
            return _FindClosest(coord, false, false);
        }

        public static CustomLocation FindClosestSelected(Coordinate coord) {
            return _FindClosest(coord, true, false);
        }

        public static CustomLocation FindClosestVisible(Coordinate coord) {
            return _FindClosest(coord, true, true);
        }

        /// <summary>
        /// The radius is PixelCount.Far pixels converted to feet at the coordinate, plus 12000 ft.
        /// For example, 50 pixels at 200 ft each give 10000 + 12000 = 22000 ft. onlySelected
        /// searches VisibleGroups. onlyVisible also returns null when custom locations are hidden.
        /// Both comparisons are strict. Errors log a warning and return null.
        /// </summary>
        private static CustomLocation _FindClosest(Coordinate coord, bool onlySelected, bool onlyVisible) {
            if (onlyVisible && !CurrentState.Settings.AreCustomLocationsShown)
                return null;
            try {
                var searchRadius = Distance.FromFeet(PixelCount.Far.Value * CurrentState.AviationMap.Projection.Map.ApproxDistancePerPixelX(coord).Feet);
                searchRadius.Feet += 12000;

                var closestDist = Distance.MaxValue;
                CustomLocation closestCL = null;

                var groups = onlySelected ? Controller.Instance.VisibleGroups : Controller.Instance.AllGroups;

                foreach (var group in groups) {
                    foreach (var cl in group.Locations) {
                        var dist = Utilities.Geo.FindDistance(coord, cl.Location);
                        if (dist < searchRadius && dist < closestDist) {
                            closestDist = dist;
                            closestCL = cl;
                        }
                    }
                }
                return closestCL;
            } catch (Exception ex) {
                Log.Warn("CustomLocation.FindClosest() - failed: {0}, {1}", coord, ex);
                return null;
            }
        }

        /// <summary>
        /// Compares names only, so sorted location lists are alphabetical.
        /// </summary>
        int IComparable<CustomLocation>.CompareTo(CustomLocation other) {
            return this.Name.CompareTo(other.Name);
        }

        /// <summary>
        /// Each member's numeric value indexes s_dispQuant, so the order here must match that
        /// array.
        /// </summary>
        public enum DispQuant {
            Less, Moderate, More, Most
        }

        /// <summary>
        /// Import flow: SelectImport lists .kml files, _SelectImportFile asks for a new or existing
        /// group, and Parse reads the placemarks into that group. _xmlPath carries the chosen file
        /// between these menu callbacks.
        /// </summary>
        public class KmlImporter {
            string _xmlPath;

            public KmlImporter() { }

            /// <summary>
            /// Creates the import folder if needed. Each .kml file becomes a menu item labelled
            /// with its name without extension and tagged with its full path.
            /// </summary>
            public void SelectImport(Point mouseLoc) {
                try {
                    Paths.EnsureDirectoryExists(CustomLocation.ImportFolder);
                    var files = Directory.GetFiles(CustomLocation.ImportFolder, "*.kml");
                    if (files.Length > 0) {
                        PopupMenu menu = new PopupMenu("Select Import File", Coordinate.Null, mouseLoc, null);
                        foreach (var path in files) {
                            menu.AddItem(_GetGroupNameFromPath(path), null, path, _SelectImportFile);
                        }
                        menu.Show();
                    } else {
                        iMessageBox.ShowModal(null,
                            "iFly did not find any KML files to import, in folder:" +
                            "\n   " + CustomLocation.ImportFolder,
                            "Import Files - Not Found", iMessageBox.Buttons.OK);
                    }
                } catch (Exception ex) {
                    Log.Error("CwP.SelectImport() - failed: {0}, {1}", CustomLocation.ImportFolder, ex);
                }
            }
            /// <summary>
            /// "New Group" is the Yes answer and imports straight into a group named after the
            /// file. Otherwise a menu lists existing groups, highlighting the last edited one, with
            /// "Create New Group" as the final item.
            /// </summary>
            private void _SelectImportFile(Coordinate coord, Point mouseLoc, string importPath) {
                _xmlPath = importPath;
                var defGroupName = _GetGroupNameFromPath(importPath);

                iMessageBox.HighlightButtonIndex = 2;
                var result = iMessageBox.ShowModal(null,
                    "Would you like to import these waypoints into an existing group, or a new group?",
                    "Import Custom Waypoints - Group",
                    iMessageBox.Buttons.YesNo,
                    "New Group", "Existing Group");

                if (result == iDialogResult.Yes) {
                    _ImportToNewGroup();
                } else {
                    PopupMenu menu = new PopupMenu("Select Group for Import", coord, mouseLoc, null);
                    foreach (var group in CustomLocation.Controller.Instance.AllGroups) {
                        menu.AddItem(group.GetDisplayName(), null, group, _SelectImportGroup);
                        if (group.Name == CustomLocation.Group.LastEditedGroupName) {
                            menu.HighlightLastItem();
                        }
                    }
                    menu.AddItem("Create New Group", null, _ImportToNewGroup);
                    menu.HighlightLastItem();
                    menu.Show(this.SelectImport);
                }
            }

            private void _ImportToNewGroup(Coordinate coord, Point mouseLoc, object tag) {
                _ImportToNewGroup();
            }

            /// <summary>
            /// The group is created through the main menu controller with the file's name. A null
            /// result, such as a refused or cancelled name, imports nothing.
            /// </summary>
            private void _ImportToNewGroup() {
                var newGroup = MainMenuController.CustomLocations_AddGroup(_GetGroupNameFromPath(_xmlPath));
                if (newGroup != null) {
                    this.Parse(newGroup, _xmlPath);
                }
            }

            /// <summary>
            /// For a non-empty group, Replace clears its list before parsing and Append keeps it.
            /// Parse still skips exact duplicates.
            /// </summary>
            private void _SelectImportGroup(Coordinate coord, Point mouseLoc, Group group) {
                if (group.Locations.Count > 0) {
                    iMessageBox.HighlightButtonIndex = 2;
                    var result2 = iMessageBox.ShowModal(null,
                        "Do you want the imported waypoints to Replace or Append to the existing waypoints in the selected group '" + group.GetDisplayName() + "'?",
                        "Replace or Append Waypoints?", iMessageBox.Buttons.YesNo, "Replace", "Append");
                    if (result2 == iDialogResult.Yes) {
                        group.Locations.Clear();
                    }
                }
                this.Parse(group, _xmlPath);
            }
            /// <summary>
            /// Drops only the last extension. For example, "Trips.v2.kml" gives "Trips.v2". A name
            /// whose only dot is at position 0 is kept whole.
            /// </summary>
            private string _GetGroupNameFromPath(string path) {
                string filename = path.GetFileNameFromPath();
                int dot = filename.LastIndexOf('.');
                if (dot > 0) {
                    filename = filename.Substring(0, dot);
                }
                return filename;
            }

            /// <summary>
            /// '|' becomes ':' first so the text fits the pipe-delimited file. Then character
            /// entities are decoded from left to right. Scanning stops at an '&amp;' in the last
            /// two characters or one with no ';' within 7 characters. For example, "Fish &amp;amp;
            /// Chips" becomes "Fish &amp; Chips". Unknown entities such as "&amp;nbsp;" stay as
            /// they are, and scanning continues after them.
            /// </summary>
            private string _GetPrettyString(string name) {
                if (name == null)
                    return null;

                if (name.Contains("|")) {
                    name = name.Replace('|', ':');
                }

                if (name.Contains("&")) {
                    var index = 0;
                    while (true) {
                        index = name.IndexOf('&', index);
                        if (index < 0 || index > name.Length - 3)
                            break;
                        var semiColonIx = name.IndexOf(';', index + 2);
                        if (semiColonIx < 0 || semiColonIx > index + 7) {
                            break;
                        }
                        _ReplaceAmpCode(ref name, index, ref semiColonIx);
                        index = semiColonIx + 1;
                    }
                }
                return name;
            }

            /// <summary>
            /// The code is the text between '&amp;' and ';'. endIndex is pulled back by however
            /// much the string shrank, so the caller resumes right after the replacement. For
            /// example, "a&amp;amp;b" (index 1, ';' at 5) becomes "a&amp;b", shrinks by 4, and
            /// endIndex becomes 1, so scanning resumes at 'b'.
            /// </summary>
            private void _ReplaceAmpCode(ref string val, int index, ref int endIndex) {
                int top = index + 1;
                int len = endIndex - top;
                string code = val.Substring(top, len);
                char c = _GetAmpCode(code);
                if (c != '\0') {
                    int tgt = val.Length;
                    if (c == '|') {
                        val = val.Substring(0, index) + val.Substring(endIndex + 1);
                    } else {
                        val = val.Substring(0, index) + c + val.Substring(endIndex + 1);
                    }
                    int chgLen = tgt - val.Length;
                    endIndex = endIndex - chgLen;
                }
            }

            /// <summary>
            /// Returns '\0' for unknown codes. "quot" maps to '|', which _ReplaceAmpCode drops
            /// instead of inserting, so quoted text loses its quote marks.
            /// </summary>
            private char _GetAmpCode(string code) {
                switch (code) {
                case "quot":
                    return '|';
                case "amp":
                    return '&';
                case "apos":
                    return '\'';
                case "lt":
                    return '<';
                case "gt":
                    return '>';
                }
                return '\0';
            }

            /// <summary>
            /// Reads the whole file as text and walks Placemark elements with plain string search,
            /// not an XML parser. Inside each, name and coordinates are required and the rest is
            /// optional. localIx moves forward past each element found, so description, Icon/href,
            /// scale, color and coordinates must appear in that order. The group is saved if
            /// non-empty, a summary is shown, and the group list opens.
            /// </summary>
            public void Parse(CustomLocation.Group group, string xmlPath) {
                Log.Info("CustomLocation.KmlParse() - starting: {0}, {1}", group, xmlPath);
                try {
                    var stream = new StreamReader(new FileStream(xmlPath, FileMode.Open, FileAccess.Read));
                    var wholeDoc = stream.ReadToEnd();
                    stream.Close();
                    int index = 0;

                    string xmlElement;
                    int cntFound = 0;
                    int cntErrors = 0;
                    int cntDuplicates = 0;

                    while (_GetXmlElement(wholeDoc, "Placemark", ref index, out xmlElement)) {
                        bool isOk = true;
                        int localIx = 0;

                        isOk &= _GetXmlElement(xmlElement, "name", ref localIx, out string name);
                        this._GetXmlElement(xmlElement, ref localIx, out string desc, "description");
                        // Descriptions that start with escaped markup ("&lt;") are discarded.
                        if (desc != null && desc.StartsWith("&lt;")) {
                            desc = null;
                        }

                        this._GetXmlElement(xmlElement, ref localIx, out string iconHref, "Icon", "href");

                        this._GetXmlElement(xmlElement, "scale", ref localIx, out string scale);
                        this._GetXmlElement(xmlElement, "color", ref localIx, out string color);

                        isOk &= _GetXmlElement(xmlElement, "coordinates", ref localIx, out string coords);

                        if (isOk) {
                            try {
                                // KML coordinates are "longitude,latitude[,altitude]". The first
                                // token, held in rad, is passed as the second argument of
                                // FromDegrees, and the second token as the first. Any altitude is
                                // ignored.
                                var tokens = coords.Split(',');
                                double rad = double.Parse(tokens[0]);

                                var coord = Coordinate.FromDegrees(double.Parse(tokens[1]), rad);
                                Settings.ColorOption colorOpt = null;
                                // The KML colour string is looked up directly as a colour option
                                // name. Anything that is not an exact name, such as a hex value,
                                // leaves the default colour.
                                if ( color != null && color != "" ) {
                                    Settings.ColorOptionTable.TryGetValue(color, out colorOpt);
                                }

                                Settings.SizeOption sizeOpt = null;
                                double scaleVal = 1;
                                // Scale below 0.85 maps to Small, above 1.2 to Large, and anything
                                // else to Medium. For example, 0.8 gives Small, 1.0 Medium and 1.5
                                // Large. A missing or unparsable scale leaves the default size.
                                if ( scale != null && scale != "" && scale.TryParse(ref scaleVal) ) {
                                    // These values are "scale" multipliers used to set size.  1.0 would be the default.
                                    if ( scaleVal < 0.85 ) {
                                        sizeOpt = Settings.SizeOptionTable["Small"];
                                    } else if ( scaleVal  > 1.2) {
                                        sizeOpt = Settings.SizeOptionTable["Large"];
                                    } else {
                                        sizeOpt = Settings.SizeOptionTable["Medium"];
                                    }
                                }

                                // The icon href is reduced to its base file name and matched
                                // against type names, not icon names. No match leaves the default
                                // type.
                                iconHref = Paths.GetBaseFileNameFromPath(iconHref);
                                TypeOption typeDef = null;
                                if (iconHref != null && iconHref != "") {
                                    TypeOption.Table.TryGetValue(iconHref, out typeDef);
                                }

                                // Descriptions beginning "No info" are treated as empty.
                                if (desc != null && desc.StartsWith("No info")) { 
                                    desc = "";
                                }
                                name = _GetPrettyString(name);
                                desc = _GetPrettyString(desc);


                                // this searches all the new name/coord/desc, to see if we already have an exact duplicate.
                                bool isDuplicate = false;
                                // A duplicate has the same name, coordinate and description as a
                                // location already in the group, including ones added earlier in
                                // this same import.
                                foreach ( var existing in group.Locations) {
                                    if (existing.Name == name) {
                                        if (existing.Location == coord) {
                                            if (existing.Description == desc) {
                                                isDuplicate = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if ( !isDuplicate) {                                   
                                    // The initializer goes through the property setters, so null
                                    // or default colour, size and type are stored as null
                                    // overrides.
                                    var loc = new CustomLocation() { 
                                        Location = coord,
                                        Name = name,
                                        Description = desc,
                                        GroupName = group.Name,
                                        Color = colorOpt,
                                        Size = sizeOpt,
                                        IconType = typeDef };

                                    cntFound += 1;
                                    group.Locations.Add(loc);
                                } else {
                                    cntDuplicates++;
                                }

                            } catch (Exception ex) {
                                isOk = false;
                                Log.WarnLimited("CustomLocation.Importer() - exception: {0}, {1}", xmlElement, ex);
                            }
                        }
                        // Every failed placemark is counted, but only the first one is logged with
                        // its full text.
                        if (!isOk) {
                            cntErrors += 1;
                            if (cntErrors == 1) {
                                Log.WarnLimited("CWP.ParseKML() - failed: '{0}'", xmlElement);
                            }
                        }
                    }

                    // A group left empty, for example after Replace with nothing imported, is not
                    // rewritten.
                    if (group.Locations.Count > 0) {
                        group.Save();
                    }

                    var errorInfo = (cntErrors == 0) ? "" : ("\n\nThere were some issues.  '" + cntErrors.ToString() + "' waypoints failed to import.");
                    if (cntDuplicates > 0) {
                        errorInfo += "\n\nDuplicates Skipped: " + cntDuplicates.ToString();
                    }
                    iMessageBox.ShowModal(null,
                        "Importing of '" + cntFound.ToString() + "' custom waypoints into group '" + group.GetDisplayName() + "' is complete." + errorInfo,
                        "Custom Waypoint Import - Complete",
                        iMessageBox.Buttons.OK);
                    UI.Instance.CustomLocationsListForm_Show(CurrentState.AppForm, null, group.Name);
                } catch (Exception ex) {
                    Log.Error("CustomLocation.ParseKML() - failed: {0}", ex);
                }
            }


            /// <summary>
            /// Finds firstElementName from index, moving index past it. Each further name is then
            /// searched from the start inside the previous result. For example, ("Icon", "href")
            /// returns the href text inside the Icon element. Any miss returns false with a null
            /// result.
            /// </summary>
            private bool _GetXmlElement(string xmlSource, ref int index, out string result, string firstElementName, params string[] elementNames) {
                if ( !_GetXmlElement(xmlSource, firstElementName, ref index, out result)) {
                    return false;
                }
                foreach ( var name in elementNames) {
                    var subInd = 0;
                    if ( !_GetXmlElement(result, name, ref subInd, out result)) {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Matches only the literal tags "&lt;name&gt;" and "&lt;/name&gt;", so a tag with
            /// attributes is not found. It returns the trimmed text between the first opening tag
            /// at or after index and the next closing tag, and moves index past the closing tag.
            /// For example, "&lt;name&gt; A &lt;/name&gt;" from 0 gives "A" and index 16. On a
            /// miss, index is unchanged.
            /// </summary>
            private bool _GetXmlElement(string xmlSource, string elementName, ref int index, out string result) {
                var tagBeg = "<" + elementName + ">";
                var tagEnd = "</" + elementName + ">";
                result = null;
                if (index >= xmlSource.Length) {
                    return false;
                }
                var objBegIndex = xmlSource.IndexOf(tagBeg, index);
                // IndexOf returns -1 on a miss, so this test only passes when the opening tag was
                // found.
                if (objBegIndex >= index) {
                    var objEndIndex = xmlSource.IndexOf(tagEnd, objBegIndex + 1);
                    if (objEndIndex > objBegIndex) {

                        objBegIndex += tagBeg.Length;
                        var objLen = objEndIndex - objBegIndex;
                        result = xmlSource.Substring(objBegIndex, objLen);
                        index = objEndIndex + tagEnd.Length;
                        result = result.Trim();
                        return true;
                    }
                }
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Holds the size and colour choices, their name tables, and defaults of Medium and White.
        /// The last-edited choices start at those defaults. The Controller constructor calls
        /// Initialize before any group file is read.
        /// </summary>
        public static class Settings {
            internal static SizeOption DefaultSize;
            internal static ColorOption DefaultColor;
            internal static SizeOption LastEditedSize;
            internal static ColorOption LastEditedColor;

            internal static SizeOption[] SizeOptions;
            internal static ColorOption[] ColorOptions;

            internal static Dictionary<string, SizeOption> SizeOptionTable;
            internal static Dictionary<string, ColorOption> ColorOptionTable;

            public static void Initialize() {
                CurrentState.IsNightModeChanged += CurrentState_IsNightModeChanged;
                Fonts.UserSelectedSizeChanged += Fonts_UserSelectedSizeChanged;

                // The compact layout uses smaller fonts under the same names, so saved size names
                // resolve in either layout.
                if (Constants.IsCompactLayout) {
                    SizeOptions = new SizeOption[]{
                        new SizeOption("Smallest", iFonts.Tahoma7 ),
                        new SizeOption("Small", iFonts.Tahoma9 ),
                        new SizeOption("Medium", iFonts.Tahoma11),
                        new SizeOption("Large", iFonts.Tahoma13Bold),
                        new SizeOption("Largest", iFonts.Tahoma16Bold)
                    };
                } else {
                    SizeOptions = new SizeOption[]{
                        new SizeOption("Smallest", iFonts.Tahoma8 ),
                        new SizeOption("Small", iFonts.Tahoma10 ),
                        new SizeOption("Medium", iFonts.Tahoma12),
                        new SizeOption("Large", iFonts.Tahoma14Bold),
                        new SizeOption("Largest", iFonts.Tahoma18Bold)
                    };
                }
                SizeOptionTable = new Dictionary<string, SizeOption>(SizeOptions.Length);
                foreach (var opt in SizeOptions) {
                    SizeOptionTable.Add(opt.Name, opt);
                }
                // The "Medium" entry must exist in both size sets, since this indexer throws on a
                // missing key.
                DefaultSize = SizeOptionTable["Medium"];

                // Pale colours pair with black text and outline, and dark colours with white text
                // and a light grey outline.
                var black = new iColor(iColors.Black, iColors.Black);
                var white = new iColor(iColors.White, iColors.Gray_Light);
                var whiteOutline = new iPen(new iColor(iColors.Gray_Lighter, iColors.Gray_Light));
                var blackOutline = new iPen(black);

                // Names are what group files store and what KML colours are matched against.
                // Renaming an entry makes stored overrides fall back to the default colour.
                ColorOptions = new CustomLocation.Settings.ColorOption[] {
                    new ColorOption("White",        new iColor(iColors.White, iColors.Gray_Lighter), black, blackOutline),
                    new ColorOption("Lt Grey",      new iColor(iColors.Gray_Lighter, iColors.Gray), black, blackOutline),
                    new ColorOption("Lt Red",       new iColor(iColors.Red_Paler2, iColors.Red_Paler), black, blackOutline),
                    new ColorOption("Lt Green",     new iColor(iColors.Green_Lighter2, iColors.Green_Lighter), black, blackOutline),
                    new ColorOption("Yellow",       new iColor(iColors.Yellow_Pale, iColors.Yellow_Dark), black, blackOutline),
                    new ColorOption("Cyan",         new iColor(iColors.BlueGreen_Lighter, iColors.BlueGreen_Light), black, blackOutline),
                    new ColorOption("Magenta",      new iColor(iColors.Magenta_Lighter, iColors.Magenta_Dim), black, blackOutline),

                    new ColorOption("Black",        iColors.Black, white, whiteOutline),
                    new ColorOption("Dk Grey",      new iColor(iColors.Gray_Dark, iColors.Gray_Darker), white, whiteOutline),
                    new ColorOption("Dk Red",       new iColor(iColors.Red_Dim, iColors.Red_Darker), white, whiteOutline),
                    new ColorOption("Dk Green",     new iColor(iColors.Green_Dim, iColors.Green_Dark), white, whiteOutline),
                    new ColorOption("Dk Blue",      new iColor(iColors.Blue_Dim, iColors.Blue_Dark), white, whiteOutline),
                    new ColorOption("Dk Purple",    new iColor(iColors.Purple_Dark, iColors.Purple_Dark2), white, whiteOutline),
                };
                ColorOptionTable = new Dictionary<string, ColorOption>(ColorOptions.Length);
                foreach (var opt in ColorOptions) {
                    ColorOptionTable.Add(opt.Name, opt);
                }
                DefaultColor = ColorOptionTable["White"];
                LastEditedSize = DefaultSize;
                LastEditedColor = DefaultColor;
            }

            private static void Fonts_UserSelectedSizeChanged() {
                SetAllDirty();
            }

            private static void CurrentState_IsNightModeChanged() {
                SetAllDirty();
            }

            /// <summary>
            /// Drops each size's cached scaled font, so the next Font access rebuilds it for the
            /// new setting.
            /// </summary>
            public static void SetAllDirty() {
                foreach (var szOpt in SizeOptions) {
                    szOpt.SetDirty();
                }
            }

            /// <summary>
            /// Builds its brush, erase pen and gradient from the one background colour, so they
            /// always match.
            /// </summary>
            internal class ColorOption {
                public string Name;
                public iBrush BackgroundBrush;
                public iPen OutlinePen;
                public iPen ErasePen;
                public iColor TextColor;
                public iGradientColor Gradient;

                public ColorOption(string name, iColor bgColor, iColor txtColor, iPen outlinePen) {
                    Name = name;
                    BackgroundBrush = iBrush.Create(bgColor);
                    OutlinePen = outlinePen;
                    ErasePen = new iPen(bgColor);
                    TextColor = txtColor;
                    Gradient = new iGradientColor(name, bgColor, 0.2f, 0);
                }

                public override string ToString() {
                    return "Color[" + Name + "]";
                }
            }
            /// <summary>
            /// The scaled font is created lazily from the base font and cached until SetDirty.
            /// FontSize is the base font size truncated to an integer.
            /// </summary>
            internal class SizeOption {
                public string Name;
                public int FontSize;
                iFont _baseFont;
                iFont _scaledFont;
                public iFont Font {
                    get {
                        if (_scaledFont == null) {
                            _scaledFont = iFonts.GetSizedFont(_baseFont);
                        }
                        return _scaledFont;
                    }
                }

                public void SetDirty() {
                    _scaledFont = null;
                }

                public SizeOption(string name, iFont font) {
                    Name = name;
                    _baseFont = font;
                    FontSize = (int)font.Size;
                }
            }
        }
    }
}
