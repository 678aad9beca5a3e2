namespace lorriRo.Controls
{
    /// <summary>
    /// Text format names the forms pass as a label's left text offset. Text is drawn from the
    /// offset, so the format here is the offset 0.
    /// </summary>
    internal static class FormatFlags
    {
        public const int Center = 0;
    }
}
