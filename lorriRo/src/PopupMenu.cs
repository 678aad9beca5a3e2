using System;
using System.Collections.Generic;
using System.Drawing;

using lorriRo.Controls;
using lorriRo.Forms;

namespace lorriRo
{
    /// <summary>
    /// Builds a popup menu and shows it: each AddItem adds a row with text, an icon and the
    /// handler that runs when the row is tapped. The rows live on a PopupMenuForm, which lays them
    /// out in columns and pages, adds the Back and Close rows, and reports the choice back here.
    /// Only one popup is shown at a time.
    /// </summary>
    public class PopupMenu
    {
        /// <summary>Handler of a menu row: where the menu was opened, where the row was tapped, and the row's tag.</summary>
        public delegate void MenuItemSelectedDelegate(Coordinate clickCoord, Point clickPoint, object tag);

        #region static

        private static PopupMenu s_activeInstance;

        /// <summary>The menu shown now; null when no popup is open.</summary>
        public static PopupMenu ActiveInstance
        {
            get { return s_activeInstance; }
        }

        public static bool IsShowing
        {
            get { return s_activeInstance != null; }
        }

        /// <summary>Where the last menu was opened, so a follow-up menu can open at the same place.</summary>
        public static Point LastClickPoint { get; private set; }

        public static string _ForwardImgPath
        {
            get { return ImPath.UI("Forward.png"); }
        }

        /// <summary>Height of the header row above the items.</summary>
        public static int HeaderLabelHeight
        {
            get { return iButton.StandardHeight - 6; }
        }

        public static void CloseActiveInstance()
        {
            var menu = s_activeInstance;
            if (menu != null)
                menu._form.Close();
        }

        public static string GetCheckImage(bool value)
        {
            return Constants.ImagesDir + (value ? "CheckBox_Checked.png" : "CheckBox_UnChecked.png");
        }

        /// <summary>
        /// How many rows of the given height (0 for the standard row) fit one column under the
        /// header on this screen.
        /// </summary>
        public static int GetMaxItemsPerScreen(int rowHeight)
        {
            if (rowHeight <= 0)
                rowHeight = iButton.StandardHeight;
            int rowSpace = rowHeight + PopupMenuForm.MenuItemVerticalGap;
            int available = Constants.Height - HeaderLabelHeight - PopupMenuForm.MenuItemVerticalGap;
            return Math.Max(1, available / rowSpace);
        }

        public static PopupMenu Create(string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
        {
            return new PopupMenu(headerText, clickCoord, clickPoint, owner);
        }

        /// <summary>
        /// A menu with one row per string, the selected one marked with a radio image. The chosen
        /// string is passed to the handler as the tag. With useFormWidthToFit the rows take the
        /// owner's width, for long strings.
        /// </summary>
        public static PopupMenu CreateStringListSelectionMenu(IForm owner, string headerText, IEnumerable<string> items, string selectedItem,
            Point clickPoint, Action<Coordinate, Point, string> selectMethod, bool useFormWidthToFit = false)
        {
            var menu = new PopupMenu(headerText, Coordinate.Null, clickPoint, owner);
            if (useFormWidthToFit && owner != null)
                menu.RowWidth = owner.Width - 4;
            foreach (string item in items)
            {
                menu.AddItem(item, menu.RadioImage(item == selectedItem), item, selectMethod);
            }
            return menu;
        }

        #endregion

        internal PopupMenuForm _form;

        public event EventHandler Closed;
        public event Action<PopupMenu> OptionSelected;

        #region constructors

        public PopupMenu(string headerText, Coordinate clickCoord, Point clickPoint)
            : this(headerText, "", clickCoord, clickPoint, null)
        {
        }

        public PopupMenu(string headerText, Coordinate clickCoord, Point clickPoint, IForm owner)
            : this(headerText, "", clickCoord, clickPoint, owner)
        {
        }

        public PopupMenu(string headerText, string subHeaderText, Coordinate clickCoord, Point clickPoint, IForm owner)
        {
            RowHeight = iButton.StandardHeight;
            RowWidth = PopupMenuForm.HeaderItemWidth;
            TextIndent = 50;
            MAX_ITEMS_PER_COL = GetMaxItemsPerScreen(RowHeight);
            MAX_COLUMNS = Math.Max(1, (Constants.Width - 2) / (RowWidth + 6));
            DefaultDeferredClickHandling = true;

            _form = new PopupMenuForm(this, headerText, subHeaderText, clickCoord, clickPoint, owner);
            _form.Closed += _Form_Closed;
        }

        /// <summary>
        /// A menu with its own row height and icon area, for rows with large icons.
        /// </summary>
        public PopupMenu(string headerText, string subHeaderText, Coordinate clickCoord, Point clickPoint, IForm owner,
            int rowHeight, int textIndent, bool defaultDeferredClickHandling)
            : this(headerText, subHeaderText, clickCoord, clickPoint, owner)
        {
            RowHeight = rowHeight;
            TextIndent = textIndent;
            MAX_ITEMS_PER_COL = GetMaxItemsPerScreen(rowHeight);
            DefaultDeferredClickHandling = defaultDeferredClickHandling;
        }

        #endregion

        #region layout

        public int RowHeight { get; set; }

        /// <summary>Height a row takes, with the gap below it.</summary>
        public int RowSpace
        {
            get { return RowHeight + PopupMenuForm.MenuItemVerticalGap; }
        }

        public int RowWidth { get; set; }

        /// <summary>Room left of the row text, where the icon is drawn.</summary>
        public int TextIndent { get; set; }

        public int MAX_ITEMS_PER_COL { get; set; }
        public int MAX_COLUMNS { get; set; }

        /// <summary>
        /// True runs a row's handler on the next tick, after the menu has closed; false runs it at
        /// once, while the menu closes on the next tick. Rows added later take this value.
        /// </summary>
        public bool DefaultDeferredClickHandling { get; set; }

        /// <summary>
        /// Callers clear this for menus that must leave the other open forms alone. Showing a
        /// menu closes no other form here (only an earlier popup), so nothing else reads it.
        /// </summary>
        public bool SuppressIrrelevantForms { get; set; } = true;

        /// <summary>Caption of the row that closes the menu without a choice ("Close" unless set).</summary>
        public string CancelButtonText
        {
            get { return _form.CancelButtonText; }
            set { _form.CancelButtonText = value; }
        }

        #endregion

        #region items

        public int MenuItemsCount
        {
            get { return _form.PopupMenuItemsCount; }
        }

        internal PopupMenuForm.MenuItem LastAddedItem
        {
            get { return _form.LastAddedItem; }
        }

        public string ForwardImgPath
        {
            get { return _ForwardImgPath; }
        }

        public string CheckImage(bool value)
        {
            return GetCheckImage(value);
        }

        public string RadioImage(bool value)
        {
            return Constants.ImagesDir + (value ? "Radio_Selected.png" : "Radio_UnSelected.png");
        }

        public string GetItemText(int index)
        {
            return _form.PopupMenuItems[index].Text;
        }

        /// <summary>A row with no tag; icon2 is drawn beside the icon. Returns the menu, so rows can be chained.</summary>
        public PopupMenu AddItem(string text, string iconFilename, MenuItemSelectedDelegate callback, Bitmap icon2 = null)
        {
            _form.AddItem(text, iconFilename, null, callback, icon2);
            return this;
        }

        /// <summary>A row whose tag is passed to the handler. A row with no handler only shows.</summary>
        public PopupMenu AddItem(string text, string iconFilename, object tag, MenuItemSelectedDelegate callback = null, Bitmap icon2 = null)
        {
            _form.AddItem(text, iconFilename, tag, callback, icon2);
            return this;
        }

        /// <summary>A row whose tag reaches the handler with its own type.</summary>
        public PopupMenu AddItem<T>(string text, string iconFilename, T tag, Action<Coordinate, Point, T> callback, Bitmap icon2 = null)
        {
            MenuItemSelectedDelegate handler = null;
            if (callback != null)
                handler = (clickCoord, clickPoint, itemTag) => callback(clickCoord, clickPoint, (T)itemTag);
            _form.AddItem(text, iconFilename, tag, handler, icon2);
            return this;
        }

        /// <summary>A row with two values for its handler; the first is kept as the row's tag.</summary>
        public PopupMenu AddItem<T1, T2>(string text, string iconFilename, T1 tag1, T2 tag2, Action<Coordinate, Point, T1, T2> callback, Bitmap icon2 = null)
        {
            MenuItemSelectedDelegate handler = null;
            if (callback != null)
                handler = (clickCoord, clickPoint, itemTag) => callback(clickCoord, clickPoint, (T1)itemTag, tag2);
            _form.AddItem(text, iconFilename, tag1, handler, icon2);
            return this;
        }

        public void HighlightLastItem()
        {
            _form.HighlightLastItem();
        }

        /// <summary>Puts a button or checkbox at the right end of the last row.</summary>
        internal void AddControlToLastItem(iControl control)
        {
            _form.AddButtonToLastItem(control);
        }

        #endregion

        #region showing

        public void Show()
        {
            _Show();
        }

        /// <summary>Shows the menu with a Back row that reopens the previous menu through backMenuMethod.</summary>
        public void Show(Action<Point> backMenuMethod)
        {
            _form.ShowBackMenuMethod = backMenuMethod;
            _Show();
        }

        private void _Show()
        {
            LastClickPoint = _form.ClickPoint;
            s_activeInstance = this;
            if (_form.Show() == false && s_activeInstance == this)
                s_activeInstance = null;
        }

        private void _Form_Closed(object sender, EventArgs e)
        {
            if (s_activeInstance == this)
                s_activeInstance = null;
            Closed?.Invoke(this, e);
        }

        #endregion

        #region raised by the form

        /// <summary>The menu closed with a row chosen.</summary>
        public void RaiseOptionSelected()
        {
            OptionSelected?.Invoke(this);
        }

        /// <summary>
        /// The menu closed through its Close row, with nothing chosen. Nothing listens for this
        /// beyond Closed, which the form raises itself.
        /// </summary>
        public void RaiseCloseOptionSelected()
        {
        }

        /// <summary>
        /// The form closed with this row selected; the row's own handler does the work.
        /// </summary>
        internal void RaiseSelectionMade(PopupMenuForm.MenuItem item)
        {
        }

        #endregion
    }
}
