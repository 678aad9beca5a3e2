namespace lorriRo.Forms
{
    /// <summary>
    /// An image as a form holds it, for example a destination category icon. It converts to and
    /// from the Bitmap it wraps, so it can be handed on to picture boxes.
    /// </summary>
    internal class iImage
    {
        public Bitmap Bitmap { get; private set; }

        private iImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public static implicit operator iImage(Bitmap bitmap)
        {
            return bitmap == null ? null : new iImage(bitmap);
        }

        public static implicit operator Bitmap(iImage image)
        {
            return image?.Bitmap;
        }
    }
}
