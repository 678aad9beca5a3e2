/*
 * Displays a fixed image with a mask, both loaded from the images directory; Render always returns
 * false.
 */
using System.Drawing;


namespace lorriRo.MapControls
{
    public class MapImageControl : MapControl
    {
        AlphaBitmap _finalImage;
        readonly string _imageFilename, _imageMaskFilename;

        public MapImageControl(string imageFilename, string imageMaskFilename)
        {
            _imageFilename = imageFilename;
            _imageMaskFilename = imageMaskFilename;
        }

        public override void InitializeControl()
        {
            AddOverlay("ImageControl:" + this.Name, null, AlphaFactor, Location.X, Location.Y);
            _finalImage = new AlphaBitmap(Constants.ImagesDir + _imageFilename, Constants.ImagesDir + _imageMaskFilename);

            // Size is taken from the loaded image, so any size set before initialization is
            // replaced here.
            Size = new Size(_finalImage.Width, _finalImage.Height);
            Overlays[0].AlphaBitmap = _finalImage;
        }

        public override bool Render()
        {
            return false;
        }
    }
}
