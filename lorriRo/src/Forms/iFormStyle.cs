namespace lorriRo.Forms
{
    /// <summary>
    /// Frame styles passed as the width of a full-size form frame. NONE is 0, which gives the
    /// full screen width.
    /// </summary>
    internal static class iFormStyle
    {
        public const int NONE = 0;
    }
}
