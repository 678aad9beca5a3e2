using System;
using System.Drawing;

using lorriRo.Forms;

namespace lorriRo.Controls
{
    /// <summary>
    /// A control that owns a host view (on Android the map's GL surface) and keeps its own frame
    /// in screen pixels. The frame is set before the view exists and stays with the control when
    /// the view is replaced.
    /// </summary>
    public class PictureBox_Droid : IDisposable
    {
        /// <summary>The host view that shows the control; replaced when the surface is recreated.</summary>
        internal _iForm.UIView _imgView;

        private Rectangle _frame;

        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        /// <summary>There is no designer on the device, so this is always false.</summary>
        public bool IsDesignMode
        {
            get { return false; }
        }

        public int Left
        {
            get { return _frame.X; }
            set { _frame.X = value; }
        }

        public int Top
        {
            get { return _frame.Y; }
            set { _frame.Y = value; }
        }

        public Size Size
        {
            get { return _frame.Size; }
            set { _frame.Size = value; }
        }

        /// <summary>True when called off the UI thread, where the view must not be touched.</summary>
        public bool InvokeRequired
        {
            get { return CurrentState.IsUIThread == false; }
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public void Invoke(string reason, Action action)
        {
            UI.InvokeFromUI(reason, action);
        }

        /// <summary>
        /// The control's view is the bottom one of the activity's layout, under the forms' views,
        /// so there is nothing to move.
        /// </summary>
        public void SendToBack()
        {
        }

        public virtual void Dispose()
        {
            _imgView?.Dispose();
            _imgView = null;
        }
    }
}
