using System.Drawing;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// A view that moves the map's focal point away from the screen centre while it is active
        /// (the split-screen 3D view does).
        /// </summary>
        public interface ICenterModifier
        {
            bool IsActive { get; }
            Point GetModifiedScreenCenter();
            Point GetScreenFocalPoint(out Coordinate coord);
            Coordinate GetScreenFocalLocation(int newZoom, Coordinate newCenter, int newScale);
            Point GetScreenFocalOffset();
        }
    }
}
