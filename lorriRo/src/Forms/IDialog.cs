using System.Drawing;

namespace lorriRo.Forms
{
    /// <summary>
    /// The host window a form is shown in (a plain dialog or one holding the GL view). Position
    /// and size are in screen pixels.
    /// </summary>
    internal interface IDialog
    {
        int X { get; set; }
        int Y { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        Size Size { get; set; }
        Point Location { get; set; }
        Rectangle Frame { get; set; }

        void Show();
        void Hide();
        void Close();
        void Refresh();
    }
}
