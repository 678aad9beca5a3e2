using System.Collections.Generic;
using System.Drawing;

using lorriRo.Forms;

namespace lorriRo
{
    /// <summary>
    /// A window of the program: the drawn forms (iForm and its kind) and the activity itself.
    /// Forms are shown on top of their Owner; ShowDialog waits until the form closes and returns
    /// the result it closed with.
    /// </summary>
    public interface IForm
    {
        /// <summary>Name of the form's base type, for logs.</summary>
        string BaseTypeName { get; }

        IForm Owner { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        Size Size { get; set; }
        bool TopMost { get; set; }

        /// <summary>Forms kept above this one while it is shown.</summary>
        List<IForm> TopMostChildForms { get; }

        bool Show();
        bool Show(IForm parent);
        iDialogResult ShowDialog();
        void Close();
        void Invalidate();

        void CenterChildForm(IForm child);

        /// <summary>Remote control input: the OK button, a cursor move. True when handled.</summary>
        bool RemoteOK();
        bool RemoteCursor(int direction);

        /// <summary>Closes every open drawn form.</summary>
        static void CloseActiveForms()
        {
            iForm.CloseActiveForms();
        }
    }
}
