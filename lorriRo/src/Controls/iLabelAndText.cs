/*
 * Lays out a label with a text box to its right as one panel, XGap pixels apart, and sizes the
 * panel's frame to span both. Callers go through New, which builds the panel with the gap stored
 * first and then runs Init, because Init reads XGap both to shrink the text box and to place it;
 * the private constructor alone leaves Label and TextBox null.
 */
namespace lorriRo.Controls
{
    using System;
    using System.Drawing;

    class iLabelAndText : iPanel
    {
        public iLabel Label { get; private set; }
        public iTextBox TextBox { get; private set; }
        public int XGap { get; private set; }

        public static iBrush DefaultTextboxBackground { get; } = iBrush.Create(iColors.UI.InfoForms.DataBackground);

        public static iLabelAndText New(string text1, string text2, int xGap, int text1Width, int text2Width, int height, UIStyle labelStyle, iFont textboxFont, Boolean subtractText1FromText2Width = false, Boolean readOnly = false)
        {
            var me = new iLabelAndText(xGap);
            me.Init(text1, text2, text1Width, text2Width, height, labelStyle, textboxFont, subtractText1FromText2Width, readOnly);
            return me;
        }

        private iLabelAndText(int xGap):
            base(Rectangle.Empty, null)
        {
            this.XGap = xGap;
        }

        void Init(string text1, string text2, int text1Width, int text2Width, int height, UIStyle labelStyle, 
  iFont textboxFont, Boolean subtractText1FromText2Width, Boolean readOnly)
        {
            // The label sits at the panel's origin with text offset 4, taking font, background and
            // text colour from labelStyle.
            this.Label = new iLabel(text1, new Rectangle(0,0, text1Width, height), 4, labelStyle)
                            {
                                Column = 0,
                            };

            // adjust the Width of the 2nd textbox if needed based on the first label's defined width
            if (subtractText1FromText2Width)
                text2Width -= text1Width + this.XGap;

            // The box starts XGap right of the label; e.g. text1Width 100, XGap 10, text2Width 300
            // with subtraction gives width 190 at x 110, ending at 300.
            this.TextBox = new iTextBox(text2, new Rectangle(this.Label.Right + this.XGap, 0, text2Width, height), 4, textboxFont)
                                        {
                                            BackgroundBrush = DefaultTextboxBackground,
                                            Column = 1,
                                        };
            // A read-only box keeps whatever clickability iTextBox gives it by default.
            if (!readOnly)
                this.TextBox.IsClickable = true;

            this.AddControl(this.Label);
            this.AddControl(this.TextBox);
            // The label's Left is 0, so this is the text box's right edge, 300 in the example
            // above.
            int totalWidth = this.TextBox.Right - this.Label.Left;
            this.Frame = new Rectangle(0,0, totalWidth, height);
        }
    }

}
