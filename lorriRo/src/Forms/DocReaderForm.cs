/*
 * Dialog that frames caller-built, scrollable document content. The constructor sizes and centers
 * a moveable dialog with a title bar and creates the scroll panel. It then calls the supplied
 * callback, which fills the panel using AddImage and AddTextSection and returns the y below its
 * content. A centered Close button is placed 15 px under that y.
 */
using System;

using lorriRo.Controls;
using static lorriRo.Constants;

namespace lorriRo.Forms
{
    /// <summary>
    /// Dialog that shows scrollable document content with a Close button.
    /// </summary>
    class DocReaderForm : iForm
    {
        string _titleText;
        /// <summary>
        /// Receives this form and must return the y coordinate below the last control it added.
        /// </summary>
        Func<DocReaderForm, int> _addScrollableContent;

        /// <summary>
        /// X offset for text sections. AddImage subtracts it from the width used for centering.
        /// </summary>
        public int LeftMargin;
        /// <summary>
        /// Line spacing passed to text measurement in AddTextSection.
        /// </summary>
        public float LineSpacing = 1f;
        /// <summary>
        /// Vertical gap that the helpers add below each control they place.
        /// </summary>
        public int YSpace = 8;

        public DocReaderForm(IForm owner, string titleText, Func<DocReaderForm, int> addScrollableContent)
            : base(owner)
        {
            _titleText = titleText;
            _addScrollableContent = addScrollableContent;
            OnConstruct();
        }

        void OnConstruct()
        {
            // Compact portrait uses a narrower dialog and compact landscape a shorter one.
            // Otherwise the dialog is 620 by 600.
            int width = Constants.IsCompactLayout && Constants.IsPortraitMode ? 470 : 620;
            int height = Constants.IsCompactLayout && Constants.IsLandscapeMode ? 460 : 600;
            int x = 5;
            int pnlWidth = width - 2 * x - 2;

            iFonts.GetSizedFont(iFonts.Tahoma14);
            iFonts.GetSizedFont(iFonts.Tahoma13Underlined);

            int scrollableHt = height - TitlebarHeight - 7;
            ConfigureMoveableDialog(0, 0, width, height, _titleText, true);
            CenterDialog();

            MainScrollPanel = new ScrollablePanel(this, x - 1, _titleBar.Bottom + 2,
                                                        pnlWidth,
                                                        scrollableHt, false, true);

            // Runs only after MainScrollPanel exists, because both helpers add their controls to
            // it.
            int y = _addScrollableContent(this);

            y += 15;
            int btnWidth = 200;
            // Centers the button in the panel. For example, a 608 px panel gives (608 - 200) / 2 =
            // 204.
            x = (MainScrollPanel.Width - btnWidth) / 2;
            MainScrollPanel.AddControl(new iButton("Close", x, y, btnWidth))
                     .Click += closeBtn_Click;

            _OnConstruct();
        }


        void closeBtn_Click(iControl ctrl, System.Drawing.Point mouseLoc)
        {
            Close();
        }

        /// <summary>
        /// Adds 5 px above the image, centers it within the panel width minus LeftMargin, and
        /// leaves y at its bottom plus YSpace + 4. If the bitmap does not load, a warning is logged
        /// and null is returned, with y already advanced by 5.
        /// </summary>
        public iPictureBox AddImage(string imagePath, ref int y)
        {
            y += 5;

            AlphaBitmap picture = new AlphaBitmap(imagePath);
            if (picture == null || picture.Bitmap == null)
            {
                Log.Warn("AddImage() - failed to find: {0}", imagePath);
                return null;
            }

            int x = (MainScrollPanel.Width - LeftMargin - picture.Width) / 2;
            var ctrl = new iPictureBox(new System.Drawing.Rectangle(x, y, picture.Width, picture.Height), null, null, null);
            ctrl.AlphaBitmap = picture;
            MainScrollPanel.AddControl(ctrl);
            y = ctrl.Bottom + YSpace + 4;

            return ctrl;
        }

        /// <summary>
        /// The text is measured at the panel width minus 10 px reserved for the scrollbar. The
        /// label gets exactly the measured height, and y advances to its bottom plus YSpace.
        /// </summary>
        public iLabel AddTextSection(iFont font, iColor textColor, ref int y,
                                string text)
        {
            int w = MainScrollPanel.Width - 10;     // subtract scrollbar
            var sizeF = font.MeasureText(text, w, LineSpacing);
            var r = new System.Drawing.Rectangle(LeftMargin, y, w, sizeF.Height);
            var ctrl = new iLabel(text, r, 0, font, null, textColor);

            MainScrollPanel.AddControl(ctrl);
            y = ctrl.Bottom + YSpace;
            return ctrl;
        }
    } // DocReaderForm Class
} // Namespace
