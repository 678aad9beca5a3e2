namespace lorriRo
{
    /// <summary>
    /// Raised when a finger goes down on the map.
    /// </summary>
    public delegate void MapMouseDownEventHandler(Coordinate coord, int x, int y);
}
