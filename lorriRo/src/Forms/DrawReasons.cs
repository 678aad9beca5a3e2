namespace lorriRo.Forms
{
    /// <summary>
    /// Reasons passed to a panel's Draw call, so the draw log says what asked for the redraw.
    /// </summary>
    internal static class DrawReasons
    {
        public const string Refresh = "Refresh";
        public const string DeviceSelected = "Device Selected";
        public const string ComPortSelectionChanged = "COM Port Selection Changed";
    }
}
