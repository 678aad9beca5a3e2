using System.Drawing;

using lorriRo.Controls;
using lorriRo.Forms;

namespace lorriRo.Updating
{
    /// <summary>
    /// A small moveable form with one line of status text, shown while a long data job runs.
    /// The job sets the text as it goes.
    /// </summary>
    internal class StatusForm : iForm
    {
        private iTextBox _txtStatus;

        public StatusForm() : base(null, false)
        {
            int width = 480;
            int rowHeight = 42;
            ConfigureMoveableDialog(0, 0, width, TitlebarHeight + rowHeight + 10, "Status");
            _txtStatus = AddControl(new iTextBox("", new Rectangle(5, _titleBar.Bottom + 2, width - 10, rowHeight)));
        }

        public void SetStatusText(string text)
        {
            _txtStatus.Text = text;
            DrawnPanel.QuickDraw(_txtStatus);
        }
    }
}
