namespace lorriRo.Application
{
    /// <summary>
    /// When the route layer draws the intended track line.
    /// </summary>
    public enum IntendedTrackLineMode
    {
        ShowWhenOffCourse,
        AlwaysShow,
        NeverShow,
    }
}
