/*
 * Shows a single sketch-mode dialog for picking a pen or highlighter colour and line width.
 * ShowForm closes any open instance and builds a new one. The constructor lays out a three-column
 * grid of colour buttons followed by a row of width buttons, and outlines the current choices in
 * orange. Each button keeps its colour index or width as a byte in Tag. Clicking one writes the
 * value to SketchModeManager, both as the current value and as the pen- or highlighter-specific
 * one, and then closes the dialog.
 */
using lorriRo.Controls;
using lorriRo.Forms;
using System;
using System.Drawing;

namespace lorriRo.Sketching {
    class SelectPenForm : iForm {
        public static SelectPenForm Instance;

        public bool IsHighlighter;
        private static AlphaBitmap[] s_WidthImages;
        /// <summary>
        /// The width images load once per type, e.g. "Thin" reads ImagesDir +
        /// "SketchMode_SelectPenThin.png" with a matching "_mask.png".
        /// </summary>
        static SelectPenForm() {
            s_WidthImages = new AlphaBitmap[] {
                _LoadImg("Thin"),
                _LoadImg("Med"),
                _LoadImg("Thick")
            };
        }

        static AlphaBitmap _LoadImg(string prefix) {

            string filePath = Constants.ImagesDir + "SketchMode_SelectPen" + prefix + ".png";
            string maskPath = Constants.ImagesDir + "SketchMode_SelectPen" + prefix + "_mask.png";

            return new AlphaBitmap(filePath, maskPath, false);
        }

        public static void ShowForm(bool isHighlighter) {
            // Only one dialog exists at a time, and Instance always points to the newest one.
            if (Instance != null)
                Instance.Close();

            Instance = new SelectPenForm(isHighlighter);

            Instance.Show();
        }

        private SelectPenForm(bool isHighlighter)
            : base(null, true) {
            IsHighlighter = isHighlighter;

            try {
                this.OnConstruct();
            }
            finally {
                // In finally, so font scaling is turned back on even when building the controls
                // throws.
                iFonts.EnableFontScaling();
            }
        }

        void Form_Deactivate(object sender, EventArgs e) {
            // When the dialog loses activation, it marks the map's next context options as
            // disqualified before closing.
            AviationMap.Instance.DisqualifyNextContextOptions(true);

            this.Close();
        }

        protected void OnConstruct() {
            var smm = SketchModeManager.Instance;

            int width = 186;
            int height = 244 + this.TitlebarHeight;
            int startLeft = 0;
            int startTop = 0;
            int deltaLeft = 60;
            int deltaTop = 60;
            int btnWidth = 56;
            int btnHeight = 56;

            // The highlighter layout drops two 60 px rows, so its height is 120 px smaller.
            if (IsHighlighter == true)
                height -= 2 * deltaTop;

            // left is computed from Constants.Height less the dialog height, and it is passed to
            // ConfigureMoveableDialog after the mouse X.
            int left = Constants.Height - height;

            var p = Platform.Instance.MousePosition;

            this.ConfigureMoveableDialog(p.X, left, width, height, "Set Color/Width");

            int colorIdx = 0;

            // add color buttons
            int btnLeft = 4;
            int btnTop = this.TitlebarHeight + 4;



            int selectedColorIdx = smm.CurrentColorIndex;
            SketchLayer activeLayer = smm.ActiveLayer;
            foreach (var colorEntry in IsHighlighter ? activeLayer.HighlighterColors : activeLayer.PenColors) {
                // Buttons are 56 px on a 60 px step, leaving 4 px gaps. For example, index 3 wraps
                // to column 0, row 1, so its top is btnTop + 60.
                var btn = this.AddControl(new iButton("", new Rectangle(btnLeft + startLeft * deltaLeft, btnTop + startTop * deltaTop, btnWidth, btnHeight)));
                btn.BackgroundBrush = iBrush.Create(colorEntry.SDColor);
                btn.BGUsesGradient = false;

                // Stored as a byte because BtnColor_Click unboxes Tag with (byte). Another boxed
                // type would make that cast throw.
                btn.Tag = (byte)colorIdx;

                btn.Click += this.BtnColor_Click;

                // The current colour index is compared the same way whether the dialog is for the
                // pen or the highlighter.
                if (colorIdx == selectedColorIdx)
                    btn.BorderPen = iPens.Orange_Width3;

                colorIdx++;
                startLeft++;

                if (startLeft >= 3) {
                    startLeft = 0;
                    startTop++;
                }
            }

            // The width row goes on the row that startTop points to after the colour loop.
            int widthBtnTop = btnTop + startTop * deltaTop;

            int widthBtnLeft = btnLeft;

            var lineWidths = IsHighlighter ? SketchLayer.HighlighterWidths : SketchLayer.PenWidths;
            int imgIdx = 0;
            int selectedWidth = smm.CurrentWidth;
            foreach (var widthEntry in lineWidths) {
                var btn = this.AddControl(new iButton("", new Rectangle(widthBtnLeft, widthBtnTop, btnWidth, btnHeight)));
                // Images are taken in order by position, so the widths list is matched against the
                // three loaded images.
                btn.Bitmap = s_WidthImages[imgIdx];
                btn.Click += this.WidthBtn_Click;
                // WidthBtn_Click unboxes this with (byte), so the Width values must be bytes.
                btn.Tag = widthEntry.Width;

                if (widthEntry.Width == selectedWidth)
                    btn.BorderPen = iPens.Orange_Width3;

                widthBtnLeft += deltaLeft;
                imgIdx++;
            }



            // Runs after all buttons have been added.
            base._OnConstruct();
        }

        void WidthBtn_Click(iControl btn, Point mouseLoc) {
            byte width = (byte)btn.Tag;
            SketchModeManager.Instance.CurrentWidth = width;
            if (IsHighlighter)
                SketchModeManager.Instance.HighlighterWidth = width;
            else
                SketchModeManager.Instance.PenWidth = width;


            this.Close();
        }

        void BtnColor_Click(iControl btn, Point mouseLoc) {
            byte idx = (byte)btn.Tag;
            SketchModeManager.Instance.CurrentColorIndex = idx;

            if (IsHighlighter)
                SketchModeManager.Instance.HighlighterColorIndex = idx;
            else
                SketchModeManager.Instance.PenColorIndex = idx;

            this.Close();
        }
    }
}
