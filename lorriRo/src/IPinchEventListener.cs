using lorriRo.Forms;

namespace lorriRo
{
    /// <summary>
    /// Takes two-finger pinch gestures. OnPinchStarted returns false to refuse the gesture.
    /// </summary>
    public interface IPinchEventListener
    {
        bool OnPinchStarted(PinchEventArgs e);
        void OnPinchUpdated(PinchEventArgs e);
        void OnPinchEnded(PinchEventArgs e);
    }
}
