namespace lorriRo.Forms
{
    /// <summary>
    /// Alignment names the forms pass as a label's or text box's left text offset. Text is drawn
    /// from the offset, so every alignment here is the offset 0: the text starts at the left edge
    /// and is centred vertically.
    /// </summary>
    internal static class FontAlign
    {
        public const int Left = 0;
        public const int Center = 0;
    }
}
