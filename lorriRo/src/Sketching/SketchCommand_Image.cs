/*
 * Sketch command that draws a PNG template image stretched over a geographic rectangle. The
 * constructor loads the Day or Night variant according to the night mode at construction time. The
 * positioned constructor turns a screen point and a scale into GeoArea through the base
 * projection. Render projects GeoArea back with the current map projection. Serialize writes the
 * image name and then GeoArea, and Deserialize reads them in the same order and reloads the
 * bitmap.
 */
using System.IO;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.OS;

using lorriRo.SKExtensions;

namespace lorriRo.Sketching
{
    public class SketchCommand_Image : ISketchCommand
    {
        // Data
        public string ImageName;
        public GeoRectangle GeoArea;
        Bitmap _bitmap;
        /// <summary>
        /// Records which variant, Night or Day, _LoadImage picked.
        /// </summary>
        bool _wasNightMode;

        public SketchCommandType CommandType => SketchCommandType.Image;
        public bool IsErased { get => false; set { } }
        public bool IsHighlighter { get => false; }
        public bool UsesGraphics { get => true; }
        public bool ShouldBeSerialized { get => !IsErased; }

        // Properties
        public Coordinate TopLeftGeoLocation => GeoArea.TopLeftPoint;
        public Coordinate BottomRightGeoLocation => GeoArea.BottomRightPoint;
        public System.Drawing.Size ImageSize => _bitmap == null ? default : _bitmap.Size;

        public SketchCommand_Image( string imageName )
        {
            ImageName = imageName;

            _LoadImage( );
        }

        /// <summary>
        /// Example: loc (100, 200), scale 0.5, bitmap 64x32 gives locX1 132 and locY1 216, so
        /// TopLeft comes from (100, 216) and BottomRight from (132, 200). The Y values are
        /// deliberately crossed, and the casts truncate any fractional pixels. The chained
        /// constructor must load _bitmap first, because its size is read here.
        /// </summary>
        public SketchCommand_Image( string imageName, System.Drawing.Point loc, float scale ) 
            : this(imageName)
        {
            var proj    = SketchModeManager.BaseProjection;

            int locX0   = loc.X;
            int locX1   = locX0 + (int) ( scale * _bitmap.Width );

            int locY0   = loc.Y;
            int locY1   = locY0 + (int) ( scale * _bitmap.Height );

            var topLeft = proj.ScreenXYToCoord( locX0, locY1);
            var botomRight = proj.ScreenXYToCoord( locX1, locY0 );

            GeoArea = new( topLeft, botomRight );
        }

        void _LoadImage( )
        {
            _wasNightMode = CurrentState.IsNightMode;

            var dayOrNight = _wasNightMode ? "Night/" : "Day/";
            // Example: ImageName "Arrow" in night mode gives TemplatePath +
            // "Images/Night/Arrow.png".
            var iconPath   = SketchModeManager.TemplatePath + "Images/" + dayOrNight + ImageName + ".png";

            _bitmap = new Bitmap( iconPath, true );
        }

        /// <summary>
        /// Width and height are the differences between the two projected corners at the current
        /// map scale, so the image rescales as the map zooms.
        /// </summary>
        void ISketchCommand.Render( SketchLayer layer, lorriRo.Map map, iSKCanvas canvas, uint[] highlighterMask )
        {
            var proj      = map.Projection;   
            proj.CoordToScreenXY( TopLeftGeoLocation, out var leftX, out var topY);
            proj.CoordToScreenXY( BottomRightGeoLocation, out var rightX, out var bottomY);

            var width  = rightX - leftX;
            var height = bottomY - topY;
            var rect   = new System.Drawing.Rectangle( leftX, topY, width, height);

            canvas.DrawSKBitmap( _bitmap._sbitmap, rect.ToSK( ) );
        }

        public void OnUndo( ) { }

        public void OnRedo( ) { }

        public GeoRectangle? GetBounds( ) { return GeoArea; }

        void ISketchCommand.Serialize( BinaryWriter writer )
        {
            writer.Write( ImageName );
            GeoArea.Serialize( writer );
        }

        /// <summary>
        /// Reads the fields in the order Serialize wrote them: name first, because the constructor
        /// needs it to load the bitmap, then the rectangle.
        /// </summary>
        public static SketchCommand_Image Deserialize( BinaryReader reader )
        {
            var str = reader.ReadString();
            var image = new SketchCommand_Image( str );

            image.GeoArea = GeoRectangle.Deserialize(reader);
            image.IsErased = false;

            return image;
        }
    }
}
