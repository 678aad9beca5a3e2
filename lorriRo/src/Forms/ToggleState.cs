namespace lorriRo.Forms
{
    /// <summary>
    /// What the next press of a select-all toggle does: select all, select none, or restore the
    /// selection the user had before.
    /// </summary>
    internal enum ToggleState
    {
        Restore,
        ALL,
        None,
    }
}
