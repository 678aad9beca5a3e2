namespace lorriRo.Application
{
    /// <summary>
    /// Traffic visibility and clearance ranges. The value indexes the distance and altitude
    /// display tables, so the order runs from Unlimited (0 = no filter) down to Nearest.
    /// </summary>
    public enum VisibilityRange
    {
        Unlimited = 0,
        Far,
        Moderate,
        Near,
        Nearest,
    }
}
