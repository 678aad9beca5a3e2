namespace lorriRo
{
    public partial class RealPlan
    {
        public static partial class Stitching
        {
            /// <summary>
            /// Marks a stitching step worth a debug picture: the type names it, the focus centres it
            /// and the index tells which shape it concerns. A picture is only drawn while debugging
            /// is enabled.
            /// </summary>
            public static void EnableDebug(string debugType, Coordinate focus, int index)
            {
                LastDebugType = debugType;
                DebugFocus = focus;
                s_LastIndex = index;
                if (IsDebuggingEnabled)
                {
                    IsDebugDrawing = true;
                    _DebugDraw();
                }
            }
        }
    }
}
