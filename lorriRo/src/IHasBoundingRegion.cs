namespace lorriRo
{
    /// <summary>
    /// An object with a geographic extent; spatial indexes file it by this rectangle.
    /// </summary>
    public interface IHasBoundingRegion
    {
        GeoRectangle GetBoundingRegion();
    }
}
