namespace lorriRo.Controls
{
    /// <summary>
    /// State of the soft keyboard's shift key: Off types lower case, On types the next letter in
    /// upper case and then drops back to Off, Locked keeps upper case until shift is pressed again.
    /// </summary>
    internal enum ShiftState
    {
        Off,
        On,
        Locked,
    }
}
