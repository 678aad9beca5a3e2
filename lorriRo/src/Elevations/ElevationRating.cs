namespace lorriRo.Elevations
{
    /// <summary>
    /// Where a terrain sample lies against two thresholds: below the low one, between them, or at
    /// or above the high one.
    /// </summary>
    public enum ElevationRating : byte
    {
        Low,
        Medium,
        High,
    }
}
