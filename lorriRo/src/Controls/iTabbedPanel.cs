/*
 * Lays out a vertical strip of image tabs to the right of a content panel and keeps exactly one
 * tab, or none, marked as selected. Options are added to the panel's own list with AddOption, and
 * choosing one (by click, mouse down or dragging onto it) goes through the SelectedTab setter.
 * That setter re-adds the tab to the owning form, re-lays out every tab, takes the selected tab's
 * outline pen as the panel border and raises TabSelectionChanged. Each tab reads its selected
 * state back from the panel when it draws, to pick one of its three images.
 */
using lorriRo.Forms;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo.Controls {
    internal class iTabbedPanel : iContainerControl {
        public FormPanel Form;

        private TabOption _selectedTab;

        public List<TabOption> TabOptions = new List<TabOption>();

        public static int SelectedHeightHalfIncrement = 3;

        public iFont TabFont = iFonts.Tahoma18Bold;

        public TabOption MouseDownTab;

        public static Size TabSize = new Size(62, 47);
        public iPen BorderPen;

        public iTabbedPanel(Rectangle rect, iBrush backgroundBrush, FormPanel formPanel) : base() {
            this.Form = formPanel;

            // Dragging the pointer across the tab strip is then treated as pressing, so each tab
            // passed over becomes selected.
            this.Form.AllowMouseMoveToTriggerMouseDown = true;

            this.BorderPen = iPens.Black_Width4;

            // The tab column takes its width out of the given rectangle, and tabs are placed just
            // past the panel's right edge (Width + 4).
            rect.Width -= TabSize.Width;
            this.Init(null, null, rect, backgroundBrush, null);
        }

        public override string ToString() {
            return "iTabbedPanel[" + this.Name + ", Options = " + this.TabOptions.Count + "]";
        }

        public int SelectedIndex {
            get {
                // IndexOf gives -1 when no tab is selected or the selected tab is no longer in
                // TabOptions.
                return this.TabOptions.IndexOf(this.SelectedTab);
            }
            set {
                // Any out-of-range index, including -1, clears the selection.
                if (value >= 0 && value < this.TabOptions.Count)
                    this.SelectedTab = this.TabOptions[value];
                else
                    this.SelectedTab = null;
            }
        }

        public TabOption SelectedTab {
            get {
                return this._selectedTab;
            }
            set {
                // Reassigning the current tab does nothing and raises no event.
                if (value == this._selectedTab)
                    return;

                this._selectedTab = value;

                if (this._selectedTab != null) {
                    this.Form.RemoveControl(this._selectedTab);
                    this.Form.AddControl(this._selectedTab);
                }

                // Lays out every tab from the top, 47 px apart. IsSelected reads the new
                // _selectedTab, so only the new selection is enlarged.
                int y = 0;
                foreach (TabOption tab in this.TabOptions) {
                    tab.Top = y;
                    tab.Left = this.Width + 4;
                    tab.Height = TabSize.Height;
                    tab.Width = TabSize.Width;
                    y += TabSize.Height;

                    if (tab.IsSelected) {
                        // y has already been advanced, so this tests whether the tab is below the
                        // first one: the first tab gives 47 > 57 (false), the second 94 > 57
                        // (true). Only tabs after the first are nudged up 1 px.
                        if (y > 10 + TabSize.Height) { // if we have at least two tabs
                            tab.Top -= 1;
                        }
                        // Moving left by 3 and widening by 3 keeps the right edge fixed while the
                        // selected tab grows 3 px toward the panel and 4 px taller.
                        tab.Left -= 3;
                        tab.Height += 4;
                        tab.Width += 3;

                        // With no selection the border keeps the pen of the last selected tab.
                        this.BorderPen = tab.OutlinePen;
                    }
                }

                // Raised after layout, with null when the selection was cleared.
                if (this.TabSelectionChanged != null)
                    this.TabSelectionChanged(this._selectedTab);
            }
        }

        public event System.Action<TabOption> TabSelectionChanged;

        public TabOption AddOption(string text, Color outlineColor) {
            int x = this.Width + 4;
            // New tabs stack below the existing ones, e.g. the third option gets top 2 × 47 = 94.
            int y = this.TabOptions.Count * TabSize.Height;

            // Image paths come from the tab text: "Info" gives ImagesDir + "ContextForm/InfoTab",
            // to which the "", "-active" and "-disabled" suffixes and ".png" are added.
            string imgDir = Constants.ImagesDir + "ContextForm/" + text + "Tab";

            var tabOption = new TabOption(this, text, new Rectangle(x, y, TabSize.Width, TabSize.Height), imgDir, outlineColor);

            this.TabOptions.Add(tabOption);
            return tabOption;
        }

        public void RemoveAllOptions() {
            // Only the list is cleared. The selected tab and the tab controls already added to the
            // form stay as they are.
            this.TabOptions.Clear();
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y) {
            // The panel fills its background first, then draws its children through the base
            // class, then draws the border last so the children cannot cover it.
            this.LocationOffset = new Point(x, y);

            var area = new Rectangle(this.Frame.X + x, this.Frame.Y + y, this.Frame.Width, this.Frame.Height);

            if (this.BackgroundBrush != null)
                g.FillRectangle(this.BackgroundBrush, area);

            base.OnDraw(g, bitmap, x, y);

            if (this.BorderPen != null)
                g.DrawRectangle(this.BorderPen, area);
        }

        /// <summary>
        /// The cache is static, so every tab on every panel that uses the same outline colour
        /// shares one 3 px pen.
        /// </summary>
        private static Dictionary<iColor, iPen> s_OutlinePens = new Dictionary<iColor, iPen>();

        public class TabOption : iPictureBox {
            public static iGradientColor TabGradientColor = new iGradientColor("DefaultTab",
                new iColor(iColor.FromGreyscale(230), Color.FromArgb(48, 52, 58)),
                new iColor(Color.FromArgb(104, 112, 122), iColors.Black));

            public static iGradientColor HighlightedTabGradientColor = new iGradientColor("HighlightedTab",
                new iColor(iColors.White, Color.FromArgb(224, 106, 220)),
                new iColor(Color.FromArgb(255, 199, 87), new iColor(Color.FromArgb(14, 5, 0))));

            public static iGradientColor TabGradientColorDown = new iGradientColor("TabDown",
                new iColor(iColors.Orange_Lighter, iColors.Orange),
                new iColor(iColors.Orange, iColors.Orange_Darkest));

            protected bool _isSelected;

            /// <summary>
            /// Selection is derived from the panel on each read rather than stored per tab.
            /// </summary>
            public bool IsSelected => this.Panel.SelectedTab == this;

            public iTabbedPanel Panel;

            public iPen OutlinePen;

            public TabOption(iTabbedPanel panel, string text,
                Rectangle area, string imgPath, iColor outlineColor)
                : base(area, null, null, null) {
                this.Panel = panel;

                this.Text = text;

                // Together with the panel's form setting, moving the pointer onto a tab selects
                // it.
                this.TreatMouseMoveAsMouseDown = true;

                if (!s_OutlinePens.TryGetValue(outlineColor, out this.OutlinePen)) {
                    this.OutlinePen = new iPen(outlineColor, 3f, false);

                    s_OutlinePens.Add(outlineColor, this.OutlinePen);
                }

                this._imageNormal = _LoadImg(imgPath, "");
                this._imageSelected = _LoadImg(imgPath, "-active");
                this._imageDisabled = _LoadImg(imgPath, "-disabled");

                // Starts with the normal image. OnDraw swaps images as the selection and content
                // state change.
                this.AlphaBitmap = this._imageNormal;

                this.IsClickable = true;

                this.AllowMouseMoveToTriggerMouseDown = true;
            }

            private AlphaBitmap _imageNormal;
            private AlphaBitmap _imageSelected;
            private AlphaBitmap _imageDisabled;

            private AlphaBitmap _LoadImg(string imgPath, string suffix) {
                return new AlphaBitmap(imgPath,
                    Bitmaps.LoadFromFile(imgPath + suffix + ".png"), false) { UsesNightModeBitmap = true };
            }

            public void Select() {
                this.Panel.SelectedTab = this;
            }

            protected override void OnClick(int x, int y) {
                base.OnClick(x, y);
                this.Panel.SelectedTab = this;
            }

            protected override void OnMouseDown(int x, int y) {
                base.OnMouseDown(x, y);
                this.Panel.SelectedTab = this;
            }

            protected override void OnMouseMove(int x, int y) {
                base.OnMouseMove(x, y);

                // The check avoids reassigning on every move event while the pointer stays over
                // the already selected tab.
                if (this.Panel.SelectedTab != this)
                    this.Panel.SelectedTab = this;
            }

            public bool DoesTabHaveContent = true;

            protected override void OnDraw(Graphics g, Bitmap targetBitmap, int x, int y) {

                // The selected image wins. Otherwise a tab without content shows its disabled
                // image.
                var imageToDraw = this.IsSelected ? _imageSelected : DoesTabHaveContent ? _imageNormal : _imageDisabled;
                if (imageToDraw != this.AlphaBitmap)
                    this.AlphaBitmap = imageToDraw;

                if (this.IsSelected) {
                    base.OnDraw(g, targetBitmap, x, y);
                }
                else {
                    base.OnDraw(g, targetBitmap, x, y);
                }

            }
        }
    }
}
