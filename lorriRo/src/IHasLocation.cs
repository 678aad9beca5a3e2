namespace lorriRo
{
    /// <summary>
    /// An object that stands at one point.
    /// </summary>
    public interface IHasLocation
    {
        Coordinate Location { get; }
    }
}
