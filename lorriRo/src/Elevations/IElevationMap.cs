namespace lorriRo.Elevations
{
    /// <summary>
    /// A terrain database that answers the elevation at a coordinate.
    /// </summary>
    public interface IElevationMap
    {
        Altitude GetElevation(Coordinate coord);
    }
}
