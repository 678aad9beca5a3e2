/*
 * Keeps a list of items and shows each one as a clickable iLabel stacked inside a scrolling panel.
 * Items is the source of truth, and each draw first calls RefreshControls, which rebuilds every
 * label only when _isDirty is set and records label-to-item pairs in _labelTable. _selectedIndex
 * is shared by Items and DrawnControls, since labels are built in item order. Adding, inserting
 * and removing items reset it directly and mark the list dirty. Mouse down paints the pressed
 * colours, mouse up restores them, and a click either selects a row or confirms it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo.Controls
{
    /// <summary>
    /// Per-item overrides. In RefreshControls a null Font, TextColor or BorderPen falls back to the
    /// list default, but a null BackgroundBrush means the row has no fill.
    /// </summary>
    internal class StyleModifier
    {
        public iFont Font;
        public iColor TextColor;
        public iBrush BackgroundBrush;
        public iPen BorderPen;
    }

    /// <summary>
    /// A list of clickable labels built from Items. A first tap selects an item, and a second tap
    /// on the selected item raises SelectedItemConfirmed.
    /// </summary>
    class ScrollableListBox<T> : ScrollablePanel, IControlContext, IControlParent
        where T : class
    {
        /// <summary>
        /// Static in a generic class, so there is one value per closed type T. Changing it affects
        /// every list box with the same T.
        /// </summary>
        static public iBrush SelectedBackgroundBrush = iBrush.Create(iColors.Blue_Darker);

        /// <summary>
        /// Used as the starting FontColor, and as the text colour OnControlClick gives unstyled
        /// rows that were not clicked.
        /// </summary>
        static iColor s_DefaultItemFontColor = new iColor(iColors.Black, iColors.Gray_Lighter);

        /// <summary>
        /// When set, RowHeight returns this instead of _rowHeight. Items copy RowHeight when added,
        /// so only later additions pick it up.
        /// </summary>
        public int? RowHeightOverride;
        
        public iColor DefaultTextColor = new iColor(iColors.Black, iColors.Gray_Lighter);
        public iColor SelectedTextColor = new iColor(iColors.White, iColors.Gray_Lighter);
        public iBrush MouseDownBackgroundBrush = iBrushes.Gray_Dark;
        public iColor MouseDownTextColor = new iColor(iColors.White, iColors.Gray_Lighter2);
        public iFont Font;

        private int _rowHeight;
        /// <summary>
        /// Starts true so the first draw builds the labels.
        /// </summary>
        private bool _isDirty = true;
        /// <summary>
        /// -1 means nothing is selected. Otherwise it indexes both Items and DrawnControls.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// The pressed label that is not the selected row, kept so mouse up can restore its
        /// colours.
        /// </summary>
        private iControl _labelDown;
        public List<ListItem> Items = new List<ListItem>();

        /// <summary>
        /// Compared by reference in OnControlClick to stop a repeat confirmation of the same item.
        /// </summary>
        public T LastConfirmedItem;
        public bool AllowReConfirmation;

        public iPen HighlightOutline;

        /// <summary>
        /// Rebuilt together with the labels. Clicks use it to find the tapped item and to reset
        /// every other row.
        /// </summary>
        Dictionary<iControl, ListItem> _labelTable = new Dictionary<iControl, ListItem>();

        public iColor FontColor = s_DefaultItemFontColor;
        public iPen DefaultOutline = iPens.Black;

        public ScrollableListBox(IForm owner, int x, int y, int width, int height)
            : base(owner, x, y, width, height, false, true)
        {
            Font = Constants.IsCompactLayout ? iFonts.Tahoma14Bold : iFonts.Tahoma16Bold;
            // The compact check below overrides this pick, so a compact, enlarged layout ends with
            // 52.
            _rowHeight = iFonts.IsLayoutEnlarged ? 65 : 50;

            if (Constants.IsCompactLayout)
                _rowHeight = iFonts.IsLayoutEnlarged ? 52 : 40;
        }

        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }
            set
            {
                // Setting the same index is a no-op. This means LastConfirmedItem is kept and no
                // change event is raised.
                if (_selectedIndex == value)
                    return;
                _selectedIndex = value;
                OnSelectedIndexChanged();
            }
        }

        /// <summary>
        /// Returns the first match. A null argument matches the first item whose value is null, and
        /// no match gives -1.
        /// </summary>
        public int IndexOf(T itemValue)
        {
            int index = 0;
            foreach (ListItem li in Items)
            {
                // Values are compared by reference, because T is a class and == is not overloaded
                // here.
                if (li.Value == itemValue)
                    return index;
                index++;
            }

            return -1;
        }

        /// <summary>
        /// Going through the SelectedIndex property raises SelectedIndexChanged, unless the
        /// selection was already -1.
        /// </summary>
        public override void ClearControls()
        {
            base.ClearControls();            
            Items.Clear();
            SelectedIndex = -1;
            _isDirty = true;
        }

        /// <summary>
        /// In outline mode the selected row gets HighlightOutline but keeps its style colours.
        /// Otherwise it gets the selection fill. Because SelectedItemValue must be non-null, an
        /// item with a null value is never highlighted. The casts rely on every drawn control being
        /// an iLabel tagged with its ListItem, as RefreshControls builds them.
        /// </summary>
        public void RefreshSelection()
        {
            for (int i = 0; i < DrawnControls.Count; i++)
            {
                iLabel control = DrawnControls[i] as iLabel;
                // The index here is into DrawnControls. This assumes those controls are in the
                // same order as Items, which RefreshControls ensures when it rebuilds them.
                if (i == _selectedIndex && SelectedItemValue != null)
                {
                    if (HighlightOutline != null)
                    {
                        control.BorderPen = HighlightOutline;
                        var style = (control.Tag as ListItem).Style;
                        control.BackgroundBrush = (style != null && style.BackgroundBrush != null) ? style.BackgroundBrush : null;
                        if (style != null && style.TextColor != null)
                        {
                            control.TextColor = (iColor)style.TextColor.CurrentColor;
                        }
                        else
                            control.TextColor = DefaultTextColor;
                    }
                    else
                    {
                        control.BackgroundBrush = SelectedBackgroundBrush;
                        control.TextColor = SelectedTextColor;
                    }
                }
                else
                {
                    // The border is only reset in outline mode, since fill mode never changes it.
                    if (HighlightOutline != null)
                    {
                        control.BorderPen = DefaultOutline;
                    }
                    var style = (control.Tag as ListItem).Style;
                    control.BackgroundBrush = (style != null && style.BackgroundBrush != null) ? style.BackgroundBrush : null;
                    if (style != null && style.TextColor != null)
                    {
                        control.TextColor = (iColor)style.TextColor.CurrentColor;
                    }
                    else
                        control.TextColor = DefaultTextColor;
                }
            }
        }

        protected virtual void OnSelectedIndexChanged()
        {
            // Any change of selection clears the last confirmation, so the next tap on the new
            // item confirms it.
            LastConfirmedItem = null;
            RefreshSelection();
            if (SelectedIndexChanged != null)
                SelectedIndexChanged(this);
        }

        /// <summary>
        /// Checked against DrawnControls, so this is null until the labels have been built.
        /// </summary>
        public iControl SelectedControl
        {
            get { return _selectedIndex < 0 || _selectedIndex >= DrawnControls.Count ? null : DrawnControls[_selectedIndex]; }
        }

        public T SelectedItemValue
        {
            get { return _selectedIndex < 0 || _selectedIndex >= Items.Count ? null : Items[_selectedIndex].Value; }
            set
            {
                // A linear search by reference. If the value is not found, -1 is stored, which
                // clears the selection.
                int selectedIndex = -1;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Value == value)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                SelectedIndex = selectedIndex;
            }
        }

        public ListItem SelectedItem
        {
            get { return _selectedIndex < 0 || _selectedIndex >= Items.Count ? null : Items[_selectedIndex]; }
        }

        /// <summary>
        /// Holds the text and height until a label exists. After that, Text and Height read and
        /// write through the label.
        /// </summary>
        public class ListItem
        {
            private string _text;

            public int TextIndent = -1;
            public string DisplayText;
            public T Value;
            public StyleModifier Style;
            public iLabel Control;
            public System.Action<iControl, Graphics, Bitmap, Point> OnDrawn;
            private int _height;

            public string Text
            {
                get
                {
                    if (Control == null)
                        return _text;
                    return Control.Text;
                }
                set
                {
                    _text = value;
                    if (Control != null)
                        Control.Text = _text;
                }
            }

            public int Height
            {
                get
                {
                    if (Control == null)
                        return _height;
                    return Control.Height;
                }
                set
                {
                    _height = value;
                    if (Control != null)
                        Control.Height = value;
                }
            }

            public override string ToString()
            {
                return "LI[" + Text + "]";
            }
        }

        public event Action<ScrollableListBox<T>> SelectedItemConfirmed;
        public event Action<ScrollableListBox<T>> SelectedIndexChanged;

        public ListItem AddItem(string displayName, T itemValue)
        {
            return AddItem(displayName, itemValue, null);
        }

        /// <summary>
        /// Height is captured from RowHeight at this moment, so a later change to RowHeightOverride
        /// does not resize this item.
        /// </summary>
        public ListItem AddItem(string displayName, T itemValue, StyleModifier styleMod)
        {
            var li = new ListItem()
            {
                Text = displayName,
                DisplayText = displayName,
                Value = itemValue,
                Style = styleMod,
                Height = RowHeight,
            };
            Items.Add(li);
            _isDirty = true;
            // The backing field is reset directly, so adding an item clears the selection without
            // raising SelectedIndexChanged or redrawing the highlight.
            _selectedIndex = -1;
            return li;
        }

        /// <summary>
        /// Same as AddItem but with no style. List.Insert throws ArgumentOutOfRangeException for an
        /// index outside 0 to Count.
        /// </summary>
        public ListItem InsertItem(int index, string displayName, T itemValue)
        {
            var li = new ListItem()
            {
                Text = displayName,
                DisplayText = displayName,
                Value = itemValue,
                Style = null,
                Height = RowHeight,
            };
            Items.Insert(index, li);
            _isDirty = true;
            _selectedIndex = -1;
            return li;
        }

        /// <summary>
        /// An out-of-range index throws from List.RemoveAt before the dirty flag is set.
        /// </summary>
        public void RemoveItemAt(int index)
        {
            Items.RemoveAt(index);
            _isDirty = true;
            _selectedIndex = -1;
        }

        /// <summary>
        /// Scanning backwards means the last matching item is removed, and only that one.
        /// </summary>
        public void RemoveItem(T item)
        {
            for (int i = Items.Count - 1; i >= 0; i --)
            {
                if (Items[i].Value == item)
                {
                    RemoveItemAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Needed after changing fields that are read only during a rebuild, such as Style, OnDrawn
        /// or TextIndent.
        /// </summary>
        public void SetDirty()
        {
            _isDirty = true;
        }

        protected override void OnDrawing(bool isQuickDraw)
        {
            // This drops a selection that no longer points at an item after removals, before the
            // labels are rebuilt.
            if (SelectedIndex >= Items.Count)
                SelectedIndex = -1;
            RefreshControls();
            base.OnDrawing(isQuickDraw);
        }

        public int RowHeight
        {
            get
            {
                return RowHeightOverride == null ? _rowHeight : RowHeightOverride.Value;
            }
        }

        /// <summary>
        /// Labels are rebuilt only when the list is dirty. Each item gets a new iLabel stacked
        /// below the previous one, and style fields override the list defaults one by one.
        /// </summary>
        public void RefreshControls()
        {
            if (_isDirty)
            {
                _isDirty = false;
                // The base method is called instead of this class's override, so Items and the
                // selection survive the rebuild.
                base.ClearControls();
                _labelTable.Clear();
                iFont defaultFont = Font;
                // The inset leaves a 1 px margin and keeps 7 px on the right clear of the
                // scrollbar.
                var r = new Rectangle(1, 1, Width - 7, RowHeight);

                foreach (ListItem li in Items)
                {
                    iFont font = defaultFont;
                    iBrush background = null;
                    iColor textColor = FontColor;
                    iPen borderPen = DefaultOutline;
                    if (li.Style != null)
                    {
                        font = li.Style.Font != null ? li.Style.Font : font;
                        background = li.Style.BackgroundBrush;
                        textColor = li.Style.TextColor != null ? li.Style.TextColor : textColor;
                        borderPen = li.Style.BorderPen != null ? li.Style.BorderPen : borderPen;
                    }
                    // On a rebuild, li.Height reads the old label's height, so a per-item height
                    // set earlier carries over.
                    r.Height = li.Height;
                    iLabel label = new iLabel(li.Text, r, 4, font, background, textColor);
                    li.Control = label;
                    li.Control.OnDrawn = li.OnDrawn;
                    li.Control.Tag = li;
                    if (li.TextIndent >= 0)
                        li.Control.TextIndent = li.TextIndent;
                    label.IsClickable = true;
                    label.IsClickSoundEnabled = false;
                    label.Context = this;
                    label.BorderPen = borderPen;
                    // Items with a null value keep their normal colours when pressed, so they do
                    // not look selectable.
                    label.BackgroundBrush_MouseDown = li.Value != null ? MouseDownBackgroundBrush : background;
                    label.TextColor_MouseDown = li.Value != null ? MouseDownTextColor : textColor;
                    AddDrawnControl(label);
                    // Rows stack by their own heights. For example, heights 50, 50 and 65 give
                    // tops 1, 51 and 101.
                    r.Y += r.Height;
                    _labelTable.Add(label, li);
                }
            }
        }

        /// <summary>
        /// Restacks the existing labels from the top without rebuilding them, and moves only labels
        /// whose top has changed. The labels must already be built, because li.Control is used
        /// directly. For example, a selected 50 px row with a 4 px outline at top 1 puts the next
        /// row at 1 + 50 + 1 + 2 = 54.
        /// </summary>
        public void RefreshLayout()
        {
            int top = 1;
            var selItem = SelectedItem;
            foreach (var li in Items)
            {
                if (li.Control.Top != top)
                {
                    li.Control.Top = top;
                    li.Control.ResetTextBox();
                }
                top += li.Control.Height;
                // The selected row gets extra room for half the outline width plus one, so its
                // thicker border does not overlap the next row.
                if (li == selItem && HighlightOutline != null) top += 1 + (int)(HighlightOutline.Width / 2);
            }
        }

        /// <summary>
        /// Labels call back through this context, and each call redraws the whole panel.
        /// </summary>
        void IControlContext.QuickRefresh(params iControl[] dirtyControls)
        {
            Draw("QuickRefresh.Called");
        }

        void IControlContext.RefreshPresentation()
        {
            Draw("RefreshPresentation() called");
        }

        /// <summary>
        /// A release anywhere in the panel, not only on a label, restores the pressed row.
        /// </summary>
        protected override void _OnMouseUp(Time timeStamp, int x, int y)
        {
            base._OnMouseUp(timeStamp, x, y);
            _OnLabelMouseUp();
        }

        private void _OnLabelMouseUp()
        {
            if (_labelDown != null)
            {
                // If the pressed label has become the selected row, its selection colours stay and
                // _labelDown is not cleared.
                if (_labelDown != SelectedControl)
                {
                    var style = (_labelDown.Tag as ListItem).Style;
                    // Restores the style fill, or no fill, and the style text colour, falling back
                    // to DefaultTextColor.
                    _labelDown.BackgroundBrush = style != null ? style.BackgroundBrush : null;
                    _labelDown.TextColor = (style != null && style.TextColor != null) ? style.TextColor : DefaultTextColor;
                    _labelDown = null;
                    // The presentation is flagged for refresh only when no flick is running. A
                    // release during a flick just redraws.
                    if (_scrollVelocity == 0)
                        PresentationNeedsRefreshed = true;
                    Draw("LabelMouseUp");
                }
            }
        }

        /// <summary>
        /// The pressed label is remembered so mouse up can undo these colours.
        /// </summary>
        protected override void OnControlMouseDown(iControl control, int mouseX, int mouseY)
        {
            base.OnControlMouseDown(control, mouseX, mouseY);
            // Pressing the selected row leaves its highlight in place, and only other rows show
            // the pressed colours.
            if (control != SelectedControl)
            {
                control.BackgroundBrush = MouseDownBackgroundBrush;
                control.TextColor = MouseDownTextColor;
                _labelDown = control;
            }
        }

        protected override void OnControlMouseUp(iControl control, int mouseX, int mouseY)
        {
            base.OnControlMouseUp(control, mouseX, mouseY);
        }

        protected override void OnControlMouseMoved(iControl control, int mouseX, int mouseY)
        {
            base.OnControlMouseMoved(control, mouseX, mouseY);
        }

        /// <summary>
        /// Clicks on controls that are not in _labelTable are ignored after the base handling.
        /// </summary>
        protected override void OnControlClick(iControl control, int mouseX, int mouseY)
        {
            iLabel label = control as iLabel;
            base.OnControlClick(control, mouseX, mouseY);

            string labelText = control.Text;
            ListItem li;
            if (_labelTable.TryGetValue(control, out li))
            {
                // A tap on the row that is already selected is a confirmation. It fires once per
                // selection unless AllowReConfirmation is set.
                if (SelectedItemValue != null && SelectedItemValue == li.Value)
                {
                    // Confirmation returns early, so it plays no click sound and leaves the other
                    // rows as they are. A repeat tap that is not allowed falls through.
                    // Reassigning the same value is then a no-op in SelectedIndex, but the click
                    // sound and the reset of other rows still run.
                    if (AllowReConfirmation || SelectedItemValue != LastConfirmedItem)
                    {
                        LastConfirmedItem = SelectedItemValue;
                        if (SelectedItemConfirmed != null)
                            SelectedItemConfirmed(this);
                        return;
                    }
                }

                if (li.Value != null)
                {
                    // The clicked label is painted here at once. The SelectedItemValue assignment
                    // below runs RefreshSelection only if the index actually changes.
                    if (HighlightOutline != null)
                    {
                        label.BorderPen = HighlightOutline;
                    }
                    else
                    {
                        control.BackgroundBrush = SelectedBackgroundBrush;
                        control.TextColor = SelectedTextColor;
                    }
                }
                // Assigning the value reselects by lookup. For an item with a null value this
                // selects nothing.
                SelectedItemValue = li.Value;
                Platform.Instance.PlayClick();
                // Resets every row except the clicked one, removing the outline or fill of the
                // previous selection.
                foreach (KeyValuePair<iControl, ListItem> kv in _labelTable)
                {
                    if (kv.Key != control)
                    {
                        iLabel l = kv.Key as iLabel;
                        StyleModifier style = (l.Tag as ListItem).Style;
                        if (HighlightOutline != null)
                        {
                            l.BorderPen = (style != null && style.BorderPen != null) ? style.BorderPen : DefaultOutline;
                        }
                        // Background is only reset on labels that currently have one, which clears
                        // the previous selection fill.
                        if (l.BackgroundBrush != null)
                            l.BackgroundBrush = (style != null && style.BackgroundBrush != null) ? style.BackgroundBrush : null;
                        l.TextColor = (style != null && style.TextColor != null) ? style.TextColor : s_DefaultItemFontColor;
                    }
                }
            }
        }
    }
}
