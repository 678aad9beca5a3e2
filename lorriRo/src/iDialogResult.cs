namespace lorriRo
{
    /// <summary>
    /// The answer a dialog or message box closes with. The values follow the order of the desktop
    /// DialogResult, so None is 0 and a form that was never answered reads None.
    /// </summary>
    public enum iDialogResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }
}
