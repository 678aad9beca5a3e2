namespace lorriRo.Alerting
{
    /// <summary>
    /// How far an airspace is from the own ship, from nearest to farthest; None when unknown.
    /// </summary>
    public enum DistanceRating
    {
        None,
        VeryClose,
        Close,
        Medium,
        Far,
        VeryFar,
    }
}
