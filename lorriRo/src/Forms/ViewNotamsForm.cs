/*
 * Shows an airport's NOTAMs in a full-size, read-only form. The title gives the count, message
 * type and airport code and name, with city and state added unless the layout is compact portrait.
 * Each NOTAM becomes a disabled, unclickable text box stacked down a scroll panel, and a Back
 * button closes the form. ActiveInstance is set when the form shows and cleared on dispose, and
 * closing also closes the search results view.
 */
using System;
using System.Collections.Generic;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    internal class ViewNotamsForm : iForm, IVerticalProfileView
    {
        /// <summary>
        /// Set in _OnShowing and cleared in Dispose only while it still refers to this form.
        /// </summary>
        public static ViewNotamsForm ActiveInstance { get; private set; }

        public static AlphaBitmap s_CheckIcon;
        public static AlphaBitmap s_UncheckedIcon;

        private List<iControl> _linkedLabels = new List<iControl>();
        static iFont s_LabelFont = iFonts.Tahoma14;
        static iFont s_ValueFont = iFonts.Tahoma14Bold;
        public string MsgType;

        private lorriRo.Adsb.AirportNOTAM.AptNotamList _notams;
        private Airport.Header _airport;
        private int _rowHeight;
        private int _rowSpace = 3;

        public ViewNotamsForm(IForm owner, string msgType, lorriRo.Adsb.AirportNOTAM.AptNotamList notams, Airport.Header airport)
         : base(owner, false)
        {
            this.MsgType = msgType;
            _notams = notams;
            _airport = airport;
            OnConstruct();
        }

        private void OnConstruct()
        {
            SetFullSizeFrame(0);

            if ((Constants.IsCompactLayout) && (Constants.IsPortraitMode))
            {
                TitlebarText = _notams.Notams.Count.ToString() + " " + MsgType + ": " + _airport.AirportCode + " (" + _airport.AirportName + ")";
            }
            else
            {
                TitlebarText = _notams.Notams.Count.ToString() + " " + MsgType + ": " + _airport.AirportCode + " (" + _airport.AirportName + ", " + _airport.City + ", " + _airport.State + ")";
            }

            _titleBar.Height += 15;
            _titleBarCloseButton.Height += 15;

            _rowHeight = (int)Math.Round(26 * iFonts.FontSizeFactor);
            int margin = 2;
            int top = _titleBar.Bottom + 2;
            // The panel leaves 20 px plus one button height at the bottom for the Back button.
            int mainPanelHeight = Height - top - 20 - lorriRo.Controls.iButton.StandardHeight;
            MainScrollPanel = new ScrollablePanel(this, margin, top, Width - 2 * margin, mainPanelHeight, false, true);

            int notamNumber = 0;
            int y = 0;

            foreach (lorriRo.Adsb.AirportNOTAM.AptNotam notam in _notams.Notams)
            {
                notamNumber = notamNumber + 1;
                // Each entry reads "[n] ID", then the NOTAM text on a new line, numbered from 1 in
                // list order.
                _AddDataLine("[" + notamNumber.ToString() + "] " + notam.NotamID + Environment.NewLine + notam.NotamText, ref y);
            }


            // Bottom buttons
            if (CurrentState.IsNightMode)
            {
                MainScrollPanel.BackColor = iColors.Gray_Darker2;
            }

            int buttonLabelW = Width - 20;

            y = MainScrollPanel.Bottom + 10;
            iButton btnClose = AddButton("< Back", 10, y, buttonLabelW, btnCloseClicked);
            btnClose.Highlighted = true;

            _OnConstruct();
        }

        private void btnCloseClicked(iControl btn, System.Drawing.Point mouseLoc)
        {
            Close();
        }

        /// <summary>
        /// Sizes a text box to the NOTAM's wrapped height, measured at the box width minus 10, plus
        /// 5 px. It places the box at y and advances y by that height plus _rowSpace, so the
        /// caller's next line stacks underneath. Night mode swaps in light grey text, the dark
        /// brush and a lighter outline.
        /// </summary>
        private lorriRo.Controls.iTextBox _AddDataLine(string notamText, ref int y)
        {
            int left = 5;
            int x = left;

            int w1 = MainScrollPanel.Width - 2 * x;

            var font = s_ValueFont;
            var tSize = font.MeasureText(notamText, (w1 - 10));
            var h = tSize.Height + 5;
            lorriRo.Controls.iTextBox tb = MainScrollPanel.AddControl(new lorriRo.Controls.iTextBox(notamText, new System.Drawing.Rectangle(x, y, w1, h), 3, font));
            tb.BackgroundBrush_Disabled = iBrushes.White;
            tb.BackgroundBrush = iBrushes.White;
            tb.Enabled = false;
            tb.IsClickable = false;
            bool day = !CurrentState.IsNightMode;
            if (!day)
            {
                tb.TextColor = iColors.Gray_Light;
                tb.BackgroundBrush = s_DisabledNightBrush;
            }
            tb.OutlinePen = day ? iPens.Black : iPens.Lighter2Gray;
            tb.AllowLowercase = true;

            y = y + h + _rowSpace;

            return tb;
        }

        protected override bool _OnShowing()
        {
            ActiveInstance = this;

            return base._OnShowing();
        }
        protected override void _OnClosed()
        {
            base._OnClosed();

            lorriRo.Forms.SearchResultsView.CloseInstance();
        }

        /// <summary>
        /// Only clears the static handle if it still refers to this form, so a newer instance stays
        /// registered.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (ActiveInstance == this)
                ActiveInstance = null;

            base.Dispose(disposing);
        }
        /// <summary>
        /// One dark brush shared by all instances for night-mode text boxes.
        /// </summary>
        static iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);

    }
}
