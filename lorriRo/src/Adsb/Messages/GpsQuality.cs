namespace lorriRo.Adsb.Messages
{
    /// <summary>
    /// Position quality byte of a receiver status message.
    /// </summary>
    public enum GpsQuality : byte
    {
        NoFix = 0,
        GpsFix = 1,
        WaasFix = 2,
    }
}
