namespace lorriRo
{
    /// <summary>
    /// How the screen orientation is chosen. The first two follow the display's own orientation
    /// numbers (0 = landscape, 1 = rotated 90 degrees); saved state stores the name.
    /// </summary>
    public enum DisplayOrientationMode
    {
        Landscape = 0,
        Portrait = 1,
        AutoDetect = 2,
        Locked = 3,
    }
}
