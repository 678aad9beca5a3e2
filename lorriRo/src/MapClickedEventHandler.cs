namespace lorriRo
{
    /// <summary>
    /// Raised on a tap on the map; a handler sets dontAddMarker to keep the map from adding one.
    /// </summary>
    public delegate void MapClickedEventHandler(Coordinate coord, int x, int y, ref bool dontAddMarker);
}
