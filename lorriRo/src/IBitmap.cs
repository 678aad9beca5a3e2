namespace lorriRo
{
    /// <summary>
    /// Marks the program's two bitmap kinds, the Skia-backed Bitmap and AlphaBitmap (a bitmap
    /// with its alpha mask).
    /// </summary>
    public interface IBitmap
    {
    }
}
