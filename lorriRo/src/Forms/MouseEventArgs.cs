/*
 * Carries mouse and pinch positions for form event handlers. Every mouse-args constructor
 * refreshes the application time to stamp the event. It also records the last mouse position, with
 * the given offset added, in shared static state. The int and float copies of that position are
 * kept in step by each other's setters. Pinch args keep their center as floats and as rounded
 * ints.
 */
using System;

namespace lorriRo.Forms
{
    public class iMouseEventArgs : EventArgs
    {
        public int X;
        public int Y;
        public Time TimeStamp;

        /// <summary>
        /// These are shared by all instances, so the most recently constructed event decides
        /// LastMousePosition.
        /// </summary>
        private static System.Drawing.Point s_LastMousePosition;
        private static System.Drawing.PointF s_LastMousePositionF;

        public bool IsLeftButton { get; private set; }

        public static System.Drawing.Point LastMousePosition
        {
            get { return s_LastMousePosition; }
            set
            {
                s_LastMousePosition = value;
                s_LastMousePositionF = new System.Drawing.PointF(value.X, value.Y);
            }
        }

        public static System.Drawing.PointF LastMousePositionF
        {
            get { return s_LastMousePositionF; }
            set
            {
                s_LastMousePositionF = value;
                // The int copy follows MathUtil.ConvertToPoint's conversion of the float value.
                s_LastMousePosition = MathUtil.ConvertToPoint(value);
            }
        }
        public bool WasCancelled; // platform layer must set this, is not auto implemented by hand-off

        public iMouseEventArgs(float x, float y)
            : this(x, y, 0, 0, true)
        {
        }

        public iMouseEventArgs(float x, float y, int ofsX, int ofsY, bool isLeftButton)
        {
            Time.UpdateApplicationTime();
            TimeStamp = Time.ApplicationTime;

            // Coordinates are rounded, not truncated, e.g. 3.6 becomes 4. Math.Round rounds halves
            // to even, so 2.5 becomes 2.
            X = (int)(Math.Round(x));
            Y = (int)(Math.Round(y));
            
            IsLeftButton = isLeftButton;

            // The stored position adds the offset to the unrounded floats, while X and Y stay
            // rounded and unshifted.
            LastMousePositionF = new System.Drawing.PointF(x + ofsX, y + ofsY);
        }

        public iMouseEventArgs(int x, int y)
            : this(x, y, 0, 0, true)
        {
        }

        public iMouseEventArgs(int x, int y, bool isLeftButton)
            : this(x, y, 0, 0, isLeftButton)
        {
        }

        /// <summary>
        /// The owner's Left and Top become the offset, e.g. x 10 on a form at Left 100 stores 110.
        /// </summary>
        public iMouseEventArgs(IForm owner, int x, int y)
            : this(x, y, owner.Left, owner.Top, true) //NOTE: Called for MouseDoubleClick
        {
        }

        public iMouseEventArgs(int x, int y, int ofsX, int ofsY, bool isLeftButton)
        {
            Time.UpdateApplicationTime();
            TimeStamp = Time.ApplicationTime;

            X = x;
            Y = y;

            IsLeftButton = isLeftButton;

            LastMousePosition = new System.Drawing.Point(x + ofsX, y + ofsY);
        }

        public override string ToString()
        {
            return "MouseEvt[" + X.ToString() + ", " + Y.ToString() + "]";
        }
    }

    public class PinchEventArgs : EventArgs
    {
        public readonly System.Drawing.PointF CenterPosition;
        public readonly System.Drawing.Point CenterPositionI;

        public readonly double Scale;

        public PinchEventArgs(System.Drawing.PointF ctrPos, double scale)
        {
            CenterPosition = ctrPos;
            // Uses the same rounding as the mouse args, e.g. a center of 12.5 becomes 12.
            CenterPositionI = new System.Drawing.Point((int)Math.Round(ctrPos.X), (int)Math.Round(ctrPos.Y));

            Scale = scale;
        }

        public override string ToString() { return "Pinch[" + CenterPosition.ToString() + ", Scale=" + Scale.ToString() + "]"; }
    }
}
