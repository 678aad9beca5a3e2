namespace lorriRo
{
    /// <summary>
    /// Marks the program's images: the Skia-backed Bitmap and the AlphaBitmap icons drawn from
    /// it. Nothing is read through the interface itself.
    /// </summary>
    public interface IBitmap
    {
    }
}
