/*
 * Keeps a scrolling list of text rows, each holding a value of type T, on top of the generic
 * Scrollable base. AddItem creates the rows. IndexOf and SelectedItemValue map values back to
 * rows, and SortByValue reorders the rows and restacks their draw offsets. Overrides of the base's
 * release and selection-change hooks raise SelectedItemConfirmed, either on an accepted selection
 * change or, when ClickSelectionAutoConfirms is set, on a click release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using static lorriRo.Utilities;

namespace lorriRo.Controls {
    /// <summary>
    /// List box whose rows are matched to their values by object reference, not by Equals.
    /// </summary>
    public class ScrollableListBox<T> : Scrollable.Scrollable<ScrollableListBox<T>.ListItem> {
        public int? HeightSizeMin;
        public int? HeightSizeMax;

        T _lastOpenSelection = default(T);
        public bool ClickSelectionAutoConfirms = false;
        public Action<ScrollableListBox<T>> SelectedItemConfirmed;
        bool dontSync = false;

        /// <summary>
        /// There is just one way to Add a list item, and this is it...
        /// </summary>
        public ListItem AddItem(string text, T value) {
            // Every row added here gets the same bold Tahoma 12 font.
            ListItem candidate = new ListItem(this, text, value, iFonts.Tahoma12Bold);
            this._AddControl(candidate);

            return candidate;
        }

        public ScrollableListBox(IForm form, int x, int y, int width, int height, int heightMin = 0, int? heightMax = null)
            : base(form, x, y, width, height) {
            this._form = form;
            this.HeightSizeMin = heightMin;
            this.HeightSizeMax = heightMax;
        }

        public int IndexOf(T value) {
            for (int ii = 0; ii < this.Items.Count; ii++) {
                var item = this.Items[ii];
                // Values are matched by object reference, not by Equals.
                if (object.ReferenceEquals(item.Value, value)) {
                    return ii;
                }
            }
            return -1;
        }

        public void SortByValue() {
            var lst = new List<ListItem>(this.Items);
            lst.Sort(new Comparison<ListItem>(_CompareItems));
            for (int ix = 0; ix < lst.Count; ix++) {
                var item = lst[ix];
                // Each row is placed at its sorted index times its own height, so with 30 px rows
                // the third row (ix 2) lands at 60. Rows stack without gaps only when all rows
                // share one height.
                item.Control.DrawOffsetY = ix * item.Height;
            }
            // The offsets are set before Items is replaced by the sorted copy.
            this.Items = lst;
        }

        private int _CompareItems(ListItem item1, ListItem item2) {
            var val1 = item1.Value;
            var val2 = item2.Value;
            var type = typeof(T);
            // Generic T is compared through ToString. Any other T must implement IComparable<T>,
            // or the cast throws.
            if (type.IsGenericType) {
                return val1.ToString().CompareTo(val2.ToString());
            }
            return ((IComparable<T>)val1).CompareTo(val2);
        }

        public void SetSize(int width, int height) {
            this.MyWidth = width;
            this.MyHeight = height;
            // A new vertical scrollbar is built over _items, so its range follows the new size.
            this.Scrollbar = new Scrollbar.Vertical(this.Control, this._items, 1);
        }

        public T SelectedItemValue {
            get {
                if (SelectedItem != null) {
                    return SelectedItem.Value;
                }
                // With no selection this returns default(T), which is null for reference types, so
                // it looks the same as a selected row whose value is null.
                return default(T);
            }
            set {
                foreach (var item in this.Items) {
                    // There is no break here, so when several rows hold the same object the last
                    // one wins. A value that matches no row leaves the selection unchanged.
                    if (object.ReferenceEquals(item.Value, value)) {
                        this.SelectedItem = item;
                    }
                }
            }
        }
        /// <summary>
        /// When ClickSelectionAutoConfirms is set, a click that releases on an item and leaves a
        /// selection also confirms it.
        /// </summary>
        protected override void _OnItemReleased(Point coord, ListItem mousedItem, bool wasDragged) {
            // The base handler runs first, so SelectedItem already reflects this click when it is
            // checked.
            base._OnItemReleased(coord, mousedItem, wasDragged);
            if ( ClickSelectionAutoConfirms && mousedItem != null && this.SelectedItem != null ) {
                this.SelectedItemConfirmed?.Invoke(this);
            }
        }

        protected override void _OnSelectedItemChanged(bool selectionAccepted) {
            base._OnSelectedItemChanged(selectionAccepted);
            if (selectionAccepted) {
                this.SelectedItemConfirmed?.Invoke(this);
            }
        }

        public class ListItem : Scrollable.Scrollable<ListItem>.ListItem {
            public ScrollableListBox<T> List; 

            public T Value;

            /// <summary>
            /// This constructor leaves List and Value unset and passes null to the base.
            /// </summary>
            public ListItem()
                : base(null, null) {
            }

            public override string ToString() {
                return "ListItem[" + Text + ", " + Value + "]";
            }

            public ListItem(ScrollableListBox<T> scroller, string text, T value, iFont font)
                : base(scroller, text, font) {
                this.List = scroller;

                this.Value = value;
                // The control's Tag points back to this row, so draw callbacks can reach Value
                // from the control alone.
                this.Control.Tag = this;
                this.Left = 0;
                this.Top = 0;
            }
        }
    }
}
