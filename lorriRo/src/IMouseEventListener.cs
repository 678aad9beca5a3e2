using System.Drawing;

using lorriRo.Controls;
using lorriRo.Forms;

namespace lorriRo
{
    /// <summary>
    /// Something on screen that takes touches: the host view passes each touch that falls in
    /// ScreenArea to it, in its own coordinates.
    /// </summary>
    internal interface IMouseEventListener
    {
        string Name { get; }

        /// <summary>The view that shows the listener.</summary>
        _iForm.UIView View { get; }

        /// <summary>The area of the screen the listener covers, in screen pixels.</summary>
        Rectangle ScreenArea { get; }

        /// <summary>Takes pinch gestures for the listener; null when it takes none.</summary>
        IPinchEventListener PinchListener { get; }

        void OnMouseDown(iMouseEventArgs e);
        void OnMouseMoved(iMouseEventArgs e);
        void OnMouseUp(iMouseEventArgs e);
    }
}
