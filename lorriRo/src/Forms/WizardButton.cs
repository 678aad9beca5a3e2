using System.Drawing;

using lorriRo.Controls;

namespace lorriRo.Forms
{
    /// <summary>
    /// A Back/Next button of the data update wizard; it has the standard button height.
    /// </summary>
    internal class WizardButton : iButton
    {
        public WizardButton(string text, Rectangle rect) : base(text, rect)
        {
        }
    }
}
