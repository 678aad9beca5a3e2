/*
 * Implements a popup menu form whose items are buttons laid out in columns under a header label,
 * paged when they outnumber the per-page capacity. Callers add items through AddItem,
 * AddSectionHeader and AddButtonToLastItem into PopupMenuItems. Showing the form runs Render(0),
 * which picks the current page's slice plus navigation, back and cancel items, positions them,
 * then moves the form so it stays inside the application window. Selection state lives in the
 * form's SelectedItem, which items set on mouse down; mouse up on the panel closes the form.
 * Closing reports either a cancel or the chosen item to the owning PopupMenu, and the static
 * Instance tracks the single open menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using lorriRo.Application;
using lorriRo.Controls;

using SkiaSharp;
using static lorriRo.Utilities;

namespace lorriRo.Forms
{
    internal class PopupMenuForm : iForm
    {
        /// <summary>
        /// Width the header layout is based on; the subheader offset SubheaderX is measured inside
        /// it, so layout subtracts (HeaderItemWidth - SubheaderX) to keep the subheader's space.
        /// </summary>
        public const int HeaderItemWidth = 300;
        private const int HeaderLeftPadding = 20;
        private const int SubheaderX = 180;
        /// <summary>
        /// Pixels between the header label and the first item row; part of MenuItemY0.
        /// </summary>
        internal const int MenuItemVerticalGap = 1;

        static public iColor MenuBackgroundColor = iColors.Black;
        static public iBrush MenuBackgroundBrush = iBrush.Create(MenuBackgroundColor);
        static public iColor HeaderTextColor = new iColor(iColors.Black, iColors.Gray_Lighter);

        /// <summary>
        /// Stack of the click points at which menus were placed; _DetermineScreenLocation pushes
        /// one per render and ShowBackMenu pops two to reopen the previous menu where it was.
        /// </summary>
        static public List<Point> PreviousScreenXY = new List<Point>();
        /// <summary>
        /// Cache from an item text ending in "..." to the same text without those three dots,
        /// shared by all menus.
        /// </summary>
        static private Dictionary<string, string> s_dotEndings = new Dictionary<string, string>();

        public bool WasDisposeCalled
        {
            get { return this.IsDisposed; }
        }

        public PopupMenuForm.MenuItem SelectedItem;
        public Coordinate ClickCoord;
        public Point      ClickPoint;
        /// <summary>
        /// Not assigned in this class; it is written only through its public field.
        /// </summary>
        public PopupMenuForm.MenuItem ClickedItem;

        private iLabel _headerLabel;
        /// <summary>
        /// Only created when a non-empty subheader is passed to the constructor; layout checks it
        /// for null to decide how wide the header label is.
        /// </summary>
        private iLabel _subHeaderLabl;

        private PopupMenu _owningMenu;
        /// <summary>
        /// The most recently created item from CreateContextMenuItem, which also covers the page,
        /// back and cancel items, so HighlightLastItem and AddButtonToLastItem act on whichever of
        /// these was made last.
        /// </summary>
        private MenuItem _lastItem;

        public string CustomBackText;
        public string CustomBackIcon;
        /// <summary>
        /// When set, the back item calls this instead of reopening the previous menu through
        /// PreviousScreenXY.
        /// </summary>
        public Action CustomBackMethod;

        /// <summary>
        /// One row of the menu: a button with up to two icons at the left inside the text indent,
        /// an optional control at the right, and a click handler that receives the menu's
        /// ClickCoord and the live mouse position.
        /// </summary>
        public class MenuItem : iButton
        {
            #region MenuItem member vars & static

            /// <summary>
            /// These rich brushes are never assigned here and stay null.
            /// </summary>
            static iRichBrush S_NormalRichBackground = null;
            static iRichBrush S_HighlightedRichBackground = null;
            static iRichBrush S_PressedRichBackground = null;
            static iRichBrush S_SelectedRichBackground = null;

            static Bitmap S_NormalBackgroundImage = null;
            static Bitmap S_HighlightedBackgroundImage = null;
            static Bitmap S_PressedBackgroundImage = null;
            static Bitmap S_SelectedBackgroundImage = null;

            static iBrush S_NormalBackgroundBrush = null;
            static iBrush S_SelectedBackgroundBrush = null;

            static string IconsFolder = Constants.ImagesDir + "Menu_Icons/";
            public iControl RightJustifiedControl = null;
            public bool IsNextItemToRight = false;

            /// <summary>
            /// Icons shared by every item, keyed by both the requested name and the resolved file
            /// path, so each file is loaded once.
            /// </summary>
            static Dictionary<string, AlphaBitmap> s_MenuImages = new Dictionary<string, AlphaBitmap>();

            /// <summary>
            /// Chooses the background style once for all items: images when the theme uses images,
            /// plain brushes only when it uses neither images nor a gradient; with a gradient both
            /// images and brushes stay null and InitBackgroundBrush supplies the gradients instead.
            /// The pressed image reuses the selected one.
            /// </summary>
            static MenuItem()
            {
                if (iColors.UI.PopupMenu.BGUsesImage)
                {
                    S_NormalBackgroundImage      = Bitmaps.LoadFromFile(Constants.UIImagesDir + @"blue_glass_button_darker_desat_75h.png");
                    S_HighlightedBackgroundImage = Bitmaps.LoadFromFile(Constants.UIImagesDir + @"medium_redorange_glass_button_75h.png");
                    S_SelectedBackgroundImage    = Bitmaps.LoadFromFile(Constants.UIImagesDir + @"light_blue_glass_button_75h.png");
                    S_PressedBackgroundImage     = S_SelectedBackgroundImage;
                }
                else if (iColors.UI.PopupMenu.BGUsesGradient == false)
                {
                    S_NormalBackgroundBrush   = iBrush.Create(iColors.UI.PopupMenu.Background);
                    S_SelectedBackgroundBrush = iBrush.Create(iColors.UI.PopupMenu.SelectedBackgroundColor);
                }
            }

            public PopupMenuForm Menu { get; private set; }

            public override bool IsClickable
            {
                get { return true; }
                set { }
            }

            /// <summary>
            /// Turns the item into a disabled, title-bar styled row; being disabled keeps it from
            /// being clicked even though IsClickable always reports true.
            /// </summary>
            public void MakeSectionHeader()
            {
                Enabled               = false;
                ForeColor             = iColors.UI.FormTitleBarText;
                ButtonBackgroundBrush_Disabled = iBrushes.UI.FormTitleBarBackground;
                BackgroundBrush_Disabled       = iBrushes.UI.FormTitleBarBackground;
                ForeColor_Disabled    = iColors.UI.FormTitleBarText;
                BGUsesGradient        = false;
                Font                  = iFonts.Tahoma18Bold;
                TextIndent            = 5;
            }

            #endregion
            public bool CloseMenuWhenSelected = true;
            public bool IsDeferredClickHandling = true;

            /// <summary>
            /// New items start at the menu's full width and row height; _AddRenderedControlsToForm
            /// later sets their real position and width.
            /// </summary>
            public MenuItem(PopupMenuForm menu)
                : base("ButtonText", new Rectangle(0, 0, menu.Width, menu.RowHeight))
            {
                this.Menu = menu;
                this.IsDeferredClickHandling = Menu.DefaultDeferredClickHandling;
                this.TextIndent = menu.TextIndent;
                this.Font = iFonts.Tahoma14Bold;
                this.TextColor = iColors.UI.PopupMenu.Text;
                this.InitBackgroundBrush();
                this.HasBorder = false;
                this.IsTextCentered = false;
            }

            private void InitBackgroundBrush()
            {
                this.BGUsesImage = iColors.UI.PopupMenu.BGUsesImage;
                this.BGUsesGradient = iColors.UI.PopupMenu.BGUsesGradient;

                if (iColors.UI.PopupMenu.BGUsesGradient)
                {
                    this.BGGradient = iColors.UI.PopupMenu.ItemGradient;
                    this.BGPressedGradient = iColors.UI.PopupMenu.PressedItemGradient;
                }
            }

            public override string ToString()
            {
                return "MenuItem[" + this.Text + "]";
            }

            /// <summary>
            /// Resolves an icon name to a file. A name that already exists is used as is; otherwise
            /// ".png" is appended, then the menu icon folder and the images folder are tried in
            /// that order, unless the name is already rooted in the images folder. For example "x"
            /// becomes "x.png", then IconsFolder + "x.png", then ImagesDir + "x.png". When nothing
            /// exists a warning is logged and the forward UI image is returned, so the result is
            /// always a path.
            /// </summary>
            private string _FindIconFilepath(string filename)
            {
                if (Paths.FileExists(filename))
                    return filename;

                if (filename.EndsWith(".png") == false)
                    filename = filename + ".png";

                if (filename.StartsWith(Constants.ImagesDir) == false)
                {
                    if (filename.StartsWith(IconsFolder) == false)
                    {
                        string menuIconFilename = IconsFolder + filename;
                        if (Paths.FileExists(menuIconFilename))
                            return menuIconFilename;
                    }

                    string fullIconFilename = Constants.ImagesDir + filename;
                    if (Paths.FileExists(fullIconFilename))
                        return fullIconFilename;
                }

                Log.WarnLimited("PopupMenu.Item() - can't find IconFilename: {0}", filename);
                return ImPath.UI("Forward.png");
            }

            public AlphaBitmap Icon {get; set;}

            /// <summary>
            /// Write-only: assigning a name loads (or reuses) the icon into Icon, and null or empty
            /// clears it.
            /// </summary>
            public string IconFilename
            {
                set
                {
                    Icon = Findicon(value);
                }
            }

            public Bitmap Icon2 { get; set; }

            /// <summary>
            /// Returns the cached icon for the name, or loads it from the resolved path and caches
            /// it under the name and, if different and not yet present, under the path too, so a
            /// later request by full path shares the same bitmap.
            /// </summary>
            private AlphaBitmap Findicon(string value)
            {
                AlphaBitmap retVal;
                if (string.IsNullOrEmpty(value) == false)
                {
                    if (s_MenuImages.TryGetValue(value, out retVal) == false)
                    {
                        string iconFilepath = _FindIconFilepath(value);
                        retVal = AlphaBitmap.CreateWithMask(iconFilepath, iColors.UI.PopupMenu.BGUsesImage);
                        retVal.IsDirtyingExpected = true;
                        retVal.UsesNightModeBitmap = true;
                        var temp = retVal.Bitmap; // prebuild nightmode bitmap
                        s_MenuImages.Add(value, retVal);
                        if (value != iconFilepath)
                        {
                            if (s_MenuImages.ContainsKey(iconFilepath) == false)
                                s_MenuImages.Add(iconFilepath, retVal);
                        }
                    }
                }
                else
                {
                    retVal = null;
                }
                return retVal;
            }

            /// <summary>
            /// Marks the item selected on press so the panel's mouse-up handler knows which item to
            /// act on.
            /// </summary>
            protected override void OnMouseDown(int x, int y)
            {
                base.OnMouseDown(x, y);
                this.IsSelected = true;
            }

            protected override void OnMouseUp(int x, int y)
            {
                this.IsSelected = false;
                base.OnMouseUp(x, y);
            }

            /// <summary>
            /// Dragging off the item drops its selection, so releasing outside it closes nothing
            /// through this item.
            /// </summary>
            protected override void OnMouseMove(int x, int y)
            {
                if (this.Frame.Contains(x, y) == false)
                    this.IsSelected = false;

                base.OnMouseMove(x, y);
            }

            protected override void OnClickDisqualified()
            {
                this.IsSelected = false;
                base.OnClickDisqualified();
            }

            /// <summary>
            /// The mouse position is read now rather than inside the deferred lambda, so the
            /// handler gets where the click happened even if it runs a tick later.
            /// </summary>
            protected override void OnClick(int x, int y)
            {
                base.OnClick(x, y);
                var clickPoint = lorriRo.Platform.Instance.MousePosition;
                if (this.ClickHandler != null)
                {
                    if (this.IsDeferredClickHandling)
                    {
                        lorriRo.Platform.Instance.ExecuteFirstOnNextTick(
                            () => this.ClickHandler(this.Menu.ClickCoord, clickPoint, this.Tag));
                    }
                    else
                    {
                        this.ClickHandler(this.Menu.ClickCoord, clickPoint, this.Tag);
                    }
                }
            }

            /// <summary>
            /// Icons are centered inside the TextIndent area. With a TextIndent of 60, a 24 px icon
            /// and a 16 px second icon: total 24 + 2 + 16 = 42, pad (60 - 42) / 2 = 9, so the icons
            /// start at x 9 and 35. With only the 24 px icon it starts at (60 - 24) / 2 = 18.
            /// </summary>
            protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
            {
                base.OnDraw(g, bitmap, x, y);
                
                // Icon2 is drawn only together with Icon; an item with just Icon2 shows no icon.
                if (Icon2 != null && Icon != null)
                {
                    const int spacing = 2;
                    int iconsTotalWidth = Icon.Width + spacing + Icon2.Width;
                    int pad = (this.TextIndent - iconsTotalWidth) / 2;
                    if (pad < 0) pad = 0;
                    _DrawIcon1(g, bitmap, pad, Icon);
                    _DrawIcon2(g, bitmap, pad + Icon.Width + spacing, Icon2);
                }
                else if (Icon != null)
                {
                    int xPad = (this.TextIndent - Icon.Width) / 2;
                    _DrawIcon1(g, bitmap, xPad, Icon);
                }
            }

            /// <summary>
            /// Centers the icon vertically in the row; coordinates are offset by the item's own
            /// Left and Top because drawing is in panel coordinates.
            /// </summary>
            private void _DrawIcon1(Graphics g, Bitmap bitmap, int xPad, AlphaBitmap icon)
            {
                if (icon != null)
                {
                    int yPad = (this.Height - icon.Height) / 2;
                    Rectangle iconRect = new Rectangle(this.Left + xPad, this.Top + yPad, icon.Width, icon.Height);
                    _DrawIcon(g, bitmap, icon, iconRect);
                }
            }
            private void _DrawIcon2(Graphics g, Bitmap bitmap, int xPad, Bitmap icon)
            {
                if (icon != null)
                {
                    int yPad = (this.Height - icon.Height) / 2;
                    g.DrawImage(icon, this.Left + xPad, this.Top + yPad, true);
                }
            }

            /// <summary>
            /// Icons flagged to draw with transparency go through Graphics; others go through
            /// ImageUtility with the target bitmap.
            /// </summary>
            private void _DrawIcon(Graphics g, Bitmap bitmap, AlphaBitmap icon, Rectangle iconRect)
            {
                if (this.UseGraphicsToDrawImage)
                {
                    g.DrawImage(icon.Bitmap, iconRect, true);
                }
                else
                {
                    ImageUtility.DrawImage(icon, bitmap, g, iconRect);
                }
            }

            public bool UseGraphicsToDrawImage => this.Icon != null ? this.Icon.DrawWithTransparency : false;

            #region IsSelected get/set
            /// <summary>
            /// Selection is stored on the owning form rather than the item, so only one item per
            /// menu reads as selected. The setter only swaps background and text color when the
            /// value changes, and clearing only applies when this item is the one recorded as
            /// selected.
            /// </summary>
            public bool IsSelected
            {
                get {
                    return this.Menu.SelectedItem == this;
                }
                set
                {
                    if (this.IsSelected != value)
                    {
                        if (value)
                        {
                            this.Menu.SelectedItem = this;
                            this.BackgroundImage = S_SelectedBackgroundImage;
                            this.BackgroundBrush = S_SelectedBackgroundBrush;
                            this.TextColor = iColors.UI.PopupMenu.SelectedTextColor;
                        }
                        else if (this.Menu.SelectedItem == this)
                        {
                            this.Menu.SelectedItem = null;
                            this.BackgroundImage = S_NormalBackgroundImage;
                            this.BackgroundBrush = S_NormalBackgroundBrush;
                            this.TextColor = iColors.UI.PopupMenu.Text;
                        }
                    }
                }
            }
            #endregion


            public PopupMenu.MenuItemSelectedDelegate ClickHandler;
        }

        /// <summary>
        /// Convenience overload with no subheader.
        /// </summary>
        public PopupMenuForm(PopupMenu menuOwner, string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
            : this(menuOwner, headerText, "", clickCoord, clickPoint, owner)
        {
        }

        /// <summary>
        /// Every item the caller added, across all pages; _currentRenderedItems holds only the page
        /// on screen plus its navigation, back and cancel items.
        /// </summary>
        internal List<MenuItem> PopupMenuItems = new List<MenuItem>();
        private List<MenuItem> _currentRenderedItems = new List<MenuItem>();

        /// <summary>
        /// Builds the header labels and records the click location, but does not lay out items;
        /// that happens in Render when the form is shown, after items have been added.
        /// </summary>
        public PopupMenuForm(PopupMenu menuOwner, string headerText, string subHeaderTxt, Coordinate clickCoord, Point clickPoint, IForm owner)
            : base(false)
        {
            _owningMenu = menuOwner;
            this.CancelButtonText = "Close";
            var font = iFonts.Tahoma18Bold;
            var headerRect = new Rectangle(HeaderLeftPadding + 2, 2, HeaderItemWidth - HeaderLeftPadding, _headerLabelHeight);
            _headerLabel = new iLabel("ContextMenu", headerRect, 0, font, iBrushes.UI.FormTitleBarBackground, iColors.UI.FormTitleBarText);
            // With a subheader the header label shrinks to end 2 px before SubheaderX so both
            // labels fit on the title row.
            if (string.IsNullOrEmpty(subHeaderTxt) == false)
            {
                _headerLabel.Width = SubheaderX - 2 - _headerLabel.Left;
                var subHeaderRect = new Rectangle(SubheaderX, 2, 120, _headerLabelHeight);
                _subHeaderLabl = new iLabel(subHeaderTxt, subHeaderRect, 0, font, iBrushes.UI.FormTitleBarBackground, iColors.UI.FormTitleBarSubText);
            }
            this.Owner = owner;
            _headerLabel.Text = headerText;
            this.ClickCoord = clickCoord;

            // A negative X is clamped to 0 so the menu is never placed left of the screen edge; Y
            // is left as given and is adjusted in _DetermineScreenLocation.
            if (clickPoint.X < 0)
                clickPoint.X = 0;

            this.ClickPoint = clickPoint;
            SetFrame();
            DrawnPanel.MouseUp += DrawnPanel_MouseUp;
            DrawnPanel.DisableClickMargin = true;
            this._OnConstruct();
            this.HookEvents();

        }

        /// <summary>
        /// Sets the frame to the full screen size; Render later shrinks it to the menu's own size.
        /// </summary>
        void HookEvents()
        {
            this.Frame = new Rectangle(0, 0, Constants.Width, Constants.Height);
        }

        /// <summary>
        /// Unhooks the mouse-up handler added in the constructor.
        /// </summary>
        protected override void OnDisposed()
        {
            base.OnDisposed();
            if (DrawnPanel != null)
            {
                DrawnPanel.MouseUp -= DrawnPanel_MouseUp;
            }
        }

        /// <summary>
        /// Only one popup may be open; any other open Instance is closed. Items are laid out for
        /// page 0 here, so items added before showing are the ones displayed.
        /// </summary>
        protected override Boolean _OnShowing()
        {
            if (Instance != null && Instance != this)
            {
                // Closed on the next tick, as the other Instance's UI logic may already be running, and closing it directly would put us into a Recursion loop.
                Platform.Instance.ExecuteOnNextTick(Instance.Close);
            }
            this.TopMost = true;
            this.Render(0);
            return base._OnShowing();
        }

        void ContextMenu_Deactivate(object sender, System.EventArgs e)
        {
            this.Close();
        }

        void ContextMenu_Load(object sender, System.EventArgs e)
        {
            this.Render(0);
        }

        public static PopupMenuForm Instance { get; private set; }

        /// <summary>
        /// Clearing SelectedItem before closing makes _OnClosed report a cancel rather than a
        /// selection; the map flag records that this mouse down closed a popup.
        /// </summary>
        public static void HandleMouseDownOutsideBounds()
        {
            if (Instance != null)
            {
                lorriRo.AviationMap.Instance.ClosedPopupOnMouseDown = true;
                Instance.SelectedItem = null;
                Instance.Close();
            }
        }

        private int MAX_ITEMS_PER_COL { get { return _owningMenu.MAX_ITEMS_PER_COL; } }

        private int MAX_COLUMNS { get { return _owningMenu.MAX_COLUMNS; } }

        #region width & height get/set member vars
        /// <summary>
        /// Width and Height proxy the drawn panel, while Left and Top go through Frame, whose
        /// setters only reassign Frame when the value actually changes.
        /// </summary>
        public int Width
        {
            get { return DrawnPanel.Width; }
            set
            {
                DrawnPanel.Width = value;
            }
        }

        public int Height
        {
            get { return DrawnPanel.Height; }
            set
            {
                DrawnPanel.Height = value;
            }
        }

        public int Top
        {
            get { return this.Frame.Top; }
            set {
                var f = this.Frame;
                if (f.Y != value)
                {
                    f.Y = value;
                    this.Frame = f;
                }
            }
        }

        public int Left
        {
            get { return this.Frame.Left; }
            set
            {
                var f = this.Frame;
                if (f.X != value)
                {
                    f.X = value;
                    this.Frame = f;
                }
            }
        }


        /// <summary>
        /// Reads the caller's item list, so unlike _lastItem it ignores navigation, back and cancel
        /// items but includes section headers.
        /// </summary>
        public PopupMenuForm.MenuItem LastAddedItem
        {
            get { return (PopupMenuItems.Count > 0 ? PopupMenuItems[PopupMenuItems.Count - 1] : null); }
        }


        #endregion

        /// <summary>
        /// Y of the first item row in every column: header height plus the one-pixel gap.
        /// </summary>
        private int MenuItemY0 { get { return (_headerLabel.Height + MenuItemVerticalGap); } }

        /// <summary>
        /// Instance is assigned here, after _OnShowing has scheduled the close of any previous
        /// instance, so that close cannot clear the new value.
        /// </summary>
        protected override void _OnShown()
        {
            Instance = this; // done after _OnShowing, which may have called .Close() on another instance

            this.OverridesModal = true;
            this.TopMost = true;
            this.SelectedItem = null;

            UI.InvokeFromUI("PopupMenu.OnShown", ()=>
            {
                base._OnShown();
            });

        }

        public int PopupMenuItemsCount { get { return PopupMenuItems.Count; } }

        public void AddSectionHeader(string text)
        {
            PopupMenuItems.Add(this.CreateSectionHeader(text));
        }

        public void AddItem(string text, string iconFilename, object tag, PopupMenu.MenuItemSelectedDelegate callback, Bitmap icon2)
        {
            PopupMenuItems.Add(this.CreateContextMenuItem(text, iconFilename, tag, callback, icon2));
        }

        public void HighlightLastItem()
        {
            if (_lastItem != null)
            {
                _lastItem.Highlighted = true;
            }
        }

        /// <summary>
        /// Attaches a control to the right of the last created item. Its height is clamped between
        /// 30 and the item height + 4 and then centered: in a 40 px row a 30 px button gets topPad
        /// 5. RightTextPad reserves the button width plus that offset and 2 px so the text stops
        /// before it; layout later sets its Left so the right margin equals the top offset.
        /// </summary>
        public void AddButtonToLastItem(object buttonObj)
        {
            var button = buttonObj as iControl;
            if (button != null && _lastItem != null)
            {
                const int ButtonHeightMin = 30;

                button.Height = MathUtil.Clamp(button.Height, ButtonHeightMin, _lastItem.Height + 4);
                var topPad = (_lastItem.Height - button.Height) / 2;
                button.Location = new Point(0, topPad); // relative to containing button
                _lastItem.AddControl(button);
                _lastItem.RightJustifiedControl = button;

                _lastItem.RightTextPad = 2 + button.Width + button.Top;
            }
        }

        private MenuItem CreateSectionHeader(string text)
        {
            MenuItem retVal = new MenuItem(this) { Text = text };
            retVal.MakeSectionHeader();
            return retVal;
        }

        /// <summary>
        /// Trailing "..." is stripped from item text, using the shared cache; null text passes
        /// through unchanged. Each created item becomes _lastItem.
        /// </summary>
        private MenuItem CreateContextMenuItem(string text, string iconFilename, object tag, PopupMenu.MenuItemSelectedDelegate clickHandler, Bitmap icon2)
        {
            if (text?.EndsWith("...") == true)
            {
                string retVal;
                if (s_dotEndings.TryGetValue(text, out retVal) == false)
                {
                    retVal = text.Substring(0, text.Length - 3);
                    s_dotEndings[text] = retVal;
                }
                text = retVal;
            }

            var menuItem = new MenuItem(this);
            menuItem.Text = text;
            menuItem.IconFilename = iconFilename;
            menuItem.Icon2 = icon2;
            menuItem.Tag = tag;
            menuItem.ClickHandler = clickHandler;
            _lastItem = menuItem;
            return menuItem;
        }

        /// <summary>
        /// Without a custom method, reopens the previous menu at its stored point: with [A, B] in
        /// PreviousScreenXY, A is used and both entries are removed, because showing that menu
        /// pushes A again.
        /// </summary>
        private void ShowBackMenu(Coordinate clickCoord, Point clickPoint, object tag)
        {
            if (this.CustomBackMethod != null)
            {
                this.CustomBackMethod();
            }
            else
            {
                if (PreviousScreenXY.Count > 1)
                {
                    clickPoint = PreviousScreenXY[PreviousScreenXY.Count - 2];
                    PreviousScreenXY.RemoveRange(PreviousScreenXY.Count - 2, 2);
                }

                ShowBackMenuMethod?.Invoke(clickPoint);
            }
        }

        public Action<Point> ShowBackMenuMethod { get; set; }
        public bool HasBackButton { get { return this.ShowBackMenuMethod != null || CustomBackMethod != null; } }

        public String CancelButtonText { get; set; }

        /// <summary>
        /// Order matters: items must be chosen before layout sizes the panel, and the panel size is
        /// needed before the screen position can be clamped.
        /// </summary>
        private void Render(Int32 page)
        {
            if (page < 0)
                page = 0;
            _currentPage = page;

            _FindCurrentRenderedItems(page);

            _AddRenderedControlsToForm();

            _DetermineScreenLocation();


            Invalidate();
        }

        /// <summary>
        /// Lays out the rendered items in columns of MAX_ITEMS_PER_COL rows and resizes the form to
        /// fit.
        /// </summary>
        private void _AddRenderedControlsToForm()
        {
            int itemHeight = RowSpace; // includes gap between each item
            int horzTextPad = 2;

            // A column is the owner's row width plus 2 px padding each side; for a 296 px row
            // width that is 300.
            int colWidth = _owningMenu.RowWidth + horzTextPad + horzTextPad;

            // The back item shares a row with the item after it, so with a back button the row
            // count is one less than the item count.
            int itemsCountIncludingExtraStuff = _currentRenderedItems.Count;
            if (this.HasBackButton)
                --itemsCountIncludingExtraStuff;

            // Columns needed, rounded up: 25 rows with 10 per column gives 3 columns, so with a
            // 300 px column the total width is 2 + 302 * 3 = 908.
            int columnsForTotalItems = Convert.ToInt32(Math.Ceiling((double)itemsCountIncludingExtraStuff / MAX_ITEMS_PER_COL));
            int totalColsWidth = horzTextPad + ((colWidth + horzTextPad) * columnsForTotalItems);
            // Narrowing each column by 1 px narrows the total by one per column, so this shrinks
            // columns evenly until the menu fits the screen width.
            while (totalColsWidth > Constants.Width)
            {
                colWidth--;
                totalColsWidth -= columnsForTotalItems;
            }

            // Rows are capped at one column's worth and then reduced until header plus rows fit
            // the screen height.
            int maxItemsForScreen = Math.Min(itemsCountIncludingExtraStuff, MAX_ITEMS_PER_COL);
            while ((maxItemsForScreen * itemHeight) + MenuItemY0 > Constants.Height)
                maxItemsForScreen--;

            int totalHeight = (maxItemsForScreen * itemHeight) + MenuItemY0;

            int itemIndex = 1;
            int colIndex = 1;
            bool prevItemToRight = false;

            this.DrawnPanel.Bounds = new Rectangle(0, 0, totalColsWidth, totalHeight);
            this.SetFrame(this.Left, this.Top, totalColsWidth, totalHeight);

            // With a subheader the header keeps the space the subheader needs at the right; the
            // subheader then starts 2 px after the header.
            if (_subHeaderLabl != null)
            {
                _headerLabel.Width = totalColsWidth - (HeaderItemWidth - SubheaderX + 3);
                _subHeaderLabl.Left = _headerLabel.Right + 2;
            }
            else
            {
                _headerLabel.Width = totalColsWidth - _headerLabel.Left - 3;
            }

            this.DrawnPanel.BackColor = MenuBackgroundColor;
            // Controls are removed and re-added on each render so a page change replaces the
            // previous page's items.
            this.DrawnPanel.RemoveAllControls();
            this.DrawnPanel.AddControl(_headerLabel);
            if (_subHeaderLabl != null)
                this.DrawnPanel.AddControl(_subHeaderLabl);

            // itemIndex and colIndex are 1-based; when itemIndex passes MAX_ITEMS_PER_COL the next
            // item starts at the top of the following column.
            int itemTop = MenuItemY0;
            foreach (var item in _currentRenderedItems)
            {
                item.Top = itemTop;
                item.Left = horzTextPad + ((colWidth + horzTextPad) * (colIndex - 1));
                item.Width = colWidth;
                if (item.RightJustifiedControl != null)
                {
                    item.RightJustifiedControl.Left = item.Width - item.RightJustifiedControl.Width - item.RightJustifiedControl.Top;
                }
                // A pair of side-by-side items each take half the column. With a 300 px column the
                // first gets 150 - 2 = 148 px and the second gets 150 px and moves right by its
                // own width, 150.
                if (item.IsNextItemToRight || prevItemToRight)
                {
                    item.Width = item.Width >> 1; // half width
                    if (item.IsNextItemToRight)
                        item.Width -= 2;
                }

                if (prevItemToRight)
                {
                    item.Left += item.Width;
                }
                DrawnPanel.AddControl(item);

                // Only the second of a side-by-side pair advances to the next row, so both share
                // one row.
                if (item.IsNextItemToRight == false)
                {
                    itemIndex++;
                    itemTop += itemHeight;
                    if (itemIndex > MAX_ITEMS_PER_COL)
                    {
                        itemTop = MenuItemY0;
                        itemIndex = 1;
                        colIndex++;
                    }
                }

                prevItemToRight = item.IsNextItemToRight;
            }
        }

        #region HandleDrawnPanelMouseUp

        /// <summary>
        /// Acts on the item selected by mouse down. For the cancel item SelectedItem is cleared
        /// first so closing reports the close option rather than a selection. Items whose
        /// CloseMenuWhenSelected is false, such as the page buttons, leave the menu open.
        /// </summary>
        private void DrawnPanel_MouseUp(lorriRo.Controls.FormPanel formPanel, Point mouseLoc)
        {
            lorriRo.AviationMap.Instance.IgnoreNextPopupDeactivate = false;
            if (this.SelectedItem != null)
            {
                if (this.SelectedItem.CloseMenuWhenSelected)
                {
                    if (this.SelectedItem == _cancelItem)
                        SelectedItem = null;
                    if (_DeferCloseOnMouseUp)
                        Platform.Instance.ExecuteOnNextTick(this._ClosePlusRaise);
                    else
                        _ClosePlusRaise();
                }
            }
        }

        public bool DefaultDeferredClickHandling { get { return _owningMenu.DefaultDeferredClickHandling; } }

        /// <summary>
        /// Close is delayed a tick exactly when items run their click handlers immediately rather
        /// than deferred.
        /// </summary>
        private bool _DeferCloseOnMouseUp { get { return DefaultDeferredClickHandling == false; } }
        #endregion
        /// <summary>
        /// Closes the form, then tells the owner whether the close option or a real option was
        /// chosen; this runs in addition to the notification in _OnClosed.
        /// </summary>
        private void _ClosePlusRaise()
        {
            base.Close();
            if (SelectedItem == null)
                _owningMenu.RaiseCloseOptionSelected();
            else
                _owningMenu.RaiseOptionSelected();
        }

        private int _currentPage;
        private PopupMenuForm.MenuItem _cancelItem;

        public int TextIndent { get { return _owningMenu.TextIndent; } }

        public int RowHeight { get { return _owningMenu.RowHeight; } }

        public int RowSpace { get { return _owningMenu.RowSpace; } }

        private int _headerLabelHeight { get { return (PopupMenu.HeaderLabelHeight); } }

        /// <summary>
        /// Chooses which caller items appear on a page. Page 0 can show MAX_ITEMS_PER_PAGE - 1
        /// items, later pages MAX_ITEMS_PER_PAGE - 2 because a previous-page item is added; one
        /// more slot goes to a next-page item when items remain. With 20 per page, page 0 shows
        /// items 0 to 17, page 1 starts at 20 - 2 - 0 = 18 and shows 17, page 2 starts at 40 - 4 -
        /// 1 = 35.
        /// </summary>
        private void _FindCurrentRenderedItems(int page)
        {
            int firstItemToRender = 0;
            int lastItemToRender = 0;
            bool showNextPageItem = false;

            int MAX_ITEMS_PER_PAGE = MAX_ITEMS_PER_COL * MAX_COLUMNS;


            if (page == 0)
            {
                firstItemToRender = 0;
                lastItemToRender = MAX_ITEMS_PER_PAGE - 1;

            }
            else
            {
                firstItemToRender = (MAX_ITEMS_PER_PAGE * page) - (page * 2) - (page - 1);
                lastItemToRender = MAX_ITEMS_PER_PAGE - 2; // last item is new page button & prev is reserved next|prev page space
            }

            // lastItemToRender is used as a count for GetRange. When the remaining items exceed
            // it, one slot is given to the next-page item; otherwise the count becomes all
            // remaining items.
            if ((this.PopupMenuItems.Count - firstItemToRender) > lastItemToRender)
            {
                --lastItemToRender; // this allows space for the Next Page button
                showNextPageItem = true;
            }
            else
                lastItemToRender = this.PopupMenuItems.Count - firstItemToRender;

            _currentRenderedItems.Clear();
            // _currentPage was already set by Render, so the previous-page item appears on every
            // page but the first.
            if (_currentPage > 0)
            {
                MenuItem item = this.CreateContextMenuItem("<<== Previous Page", ImPath.UI("Back.png"), null, PrevPage_Clicked, null);
                item.IsDeferredClickHandling = false;
                item.CloseMenuWhenSelected = false;
                _currentRenderedItems.Add(item);
            }
            _currentRenderedItems.AddRange(this.PopupMenuItems.GetRange(firstItemToRender, lastItemToRender));
            if (showNextPageItem)
            {
                MenuItem item = this.CreateContextMenuItem("Next Page ==>>", ImPath.UI("Forward.png"), null, NextPage_Clicked, null);
                item.IsDeferredClickHandling = false;
                item.CloseMenuWhenSelected = false;
                _currentRenderedItems.Add(item);
            }


            // Logs a critical error if any caller item's text equals CancelButtonText.
            if (this.PopupMenuItems.Any(p => p.Text == this.CancelButtonText))
                Log.Critical("Fix logic -- someone added the Cancel button manually!");

            // The back item is flagged to share its row with the cancel item that follows it.
            if (this.HasBackButton)
            {
                var backText = (this.CustomBackText != null ? this.CustomBackText : "Back");
                var backIcon = (this.CustomBackIcon != null ? this.CustomBackIcon : "Back");
                MenuItem backItem = this.CreateContextMenuItem(backText, backIcon, null, ShowBackMenu, null);
                backItem.IsNextItemToRight = true;
                _currentRenderedItems.Add(backItem);
            }

            // A "Done" cancel item gets the forward icon and is highlighted, since
            // HighlightLastItem acts on the item just created.
            if (this.CancelButtonText == "Done" )
            {

                _cancelItem = this.CreateContextMenuItem(this.CancelButtonText, "Forward", null, this.CancelClicked, null);
                this.HighlightLastItem();
            }
            else
            {
                _cancelItem = this.CreateContextMenuItem(this.CancelButtonText, ImPath.UI("Close.png"), null, this.CancelClicked, null);
            }
            _currentRenderedItems.Add(_cancelItem);
        }

        /// <summary>
        /// Page navigation re-renders in place without closing, then redraws the map beneath so the
        /// old, possibly larger, menu area is repainted.
        /// </summary>
        private void PrevPage_Clicked(Coordinate clickCoord, Point clickPoint, object tag)
        {
            this.Render(_currentPage - 1);
            lorriRo.AviationMap.Instance.ReBlitLastMapResultToScreen();
        }


        private void NextPage_Clicked(Coordinate clickCoord, Point clickPoint, object tag)
        {
            this.Render(_currentPage + 1);
            lorriRo.AviationMap.Instance.SetMapChanged("Menu Next Page");
            lorriRo.AviationMap.Instance.ReBlitLastMapResultToScreen();
        }

        /// <summary>
        /// Clearing SelectedItem makes the close report a cancel; nothing is done if the form was
        /// already closed.
        /// </summary>
        private void CancelClicked(Coordinate clickCoord, Point clickPoint, object tag)
        {
            if (_wasClosed == false)
            {
                SelectedItem = null;
                this.Close();
            }
        }

        /// <summary>
        /// Keeps the menu inside the application window: when it would spill past the right or
        /// bottom edge it is shifted back by the overflow. With ClickPoint.X 900, a 302 px panel
        /// and a right edge of 1024, the overflow is 178 and Left becomes 722. The click point, not
        /// the adjusted position, is pushed for ShowBackMenu.
        /// </summary>
        private void _DetermineScreenLocation()
        {
            int clickPointTop = 0;
            int appHeight     = lorriRo.CurrentState.AppForm.Height;
            int appWidth      = lorriRo.CurrentState.AppForm.Width;

            Rectangle screenBounds = new Rectangle(lorriRo.CurrentState.AppForm.Left, clickPointTop, appWidth, appHeight);

            if (this.ClickPoint.X + this.DrawnPanel.Width > screenBounds.Right)
                this.Left = this.ClickPoint.X - (this.ClickPoint.X + this.DrawnPanel.Width - screenBounds.Right);
            else
                this.Left = this.ClickPoint.X;

            int yOverlap = this.ClickPoint.Y + this.DrawnPanel.Height - screenBounds.Bottom;
            if (yOverlap > 0)
                this.Top = this.ClickPoint.Y - yOverlap;
            else
                this.Top = this.ClickPoint.Y;
            PreviousScreenXY.Add(this.ClickPoint);
            this.SetFrame(this.Left, this.Top, this.Width, this.Height);
        }

        /// <summary>
        /// Instance is cleared only if it still refers to this form, so a newer menu that has
        /// already taken over stays registered. The owner then hears of a cancel when nothing is
        /// selected, or of the selected item.
        /// </summary>
        protected override void _OnClosed()
        {
            if (Instance == this)
            {
                Instance = null;
                if (_headerLabel != null)
                    Log.Info("PopupMenu.OnClosed(): {0} ==> {1}", (_headerLabel != null ? _headerLabel.Text : "IN-SETTINGS"), (SelectedItem != null ? SelectedItem.Text : "<NONE>"));
            }
            base._OnClosed();
            if (this.SelectedItem == null)
                AppLogic.Instance.OnPopupMenuCancelled(_owningMenu);
            else
                _owningMenu.RaiseSelectionMade(SelectedItem);
        }
    }
}
