/*
 * Unfilled rectangle outline over a geographic area, drawn with the layer's pen at width 2. It is
 * never erased or serialized: ShouldBeSerialized is false and Serialize writes nothing. Render
 * rebuilds a closed five-point path on every call, reusing its coordinate, point and SKPath
 * buffers.
 */
using System.IO;
using System.Runtime.CompilerServices;

using SkiaSharp;

namespace lorriRo.Sketching
{

    public class SketchCommand_Rectangle : ISketchCommand
    {
        // Data
        public byte PenColorIndex = 0;

        /// <summary>
        /// Four corners plus the first corner repeated to close the outline.
        /// </summary>
        Coordinate[] _path = new Coordinate[5];
        SKPoint[] _points = new SKPoint[5];
        SKPath _skPath = new SKPath();

        public GeoRectangle GeoArea;

        // Properties
        public SketchCommandType CommandType => SketchCommandType.Rectangle;
        public bool IsErased { get => false; set { } }
        public bool IsHighlighter => false;
        public bool UsesGraphics => false;
        public bool ShouldBeSerialized => false;

        public Coordinate TopLeftGeoLocation => GeoArea.TopLeftPoint;
        public Coordinate BottomRightGeoLocation => GeoArea.BottomRightPoint;

        public SketchCommand_Rectangle(GeoRectangle bounds, byte penColorIndex)
        {
            GeoArea = bounds;
            PenColorIndex = penColorIndex;
        }

        void ISketchCommand.Render(SketchLayer layer, Map map, iSKCanvas canvas, uint[] highlighterMask)
        {
            var penColor = layer.PenColors[PenColorIndex];

            _path[0] = TopLeftGeoLocation;
            // Corners in order: top-left, top-right (top latitude, right longitude), bottom-right,
            // bottom-left.
            _path[1] = new Coordinate(TopLeftGeoLocation.Latitude, BottomRightGeoLocation.Longitude);
            _path[2] = BottomRightGeoLocation;
            _path[3] = new Coordinate(BottomRightGeoLocation.Latitude, TopLeftGeoLocation.Longitude);
            _path[4] = _path[0];    // Cleaner to close the polyline with it

            Map.Drawing.FastGeopointArraytoPointArray(_path, ref _points, map.Projection, 5);

            iPen pen = penColor.GetPen(2);
            _skPath.Reset();
            // The false argument leaves the polygon unclosed; the repeated first point closes it
            // instead.
            _skPath.AddPoly(_points, false);

            canvas.DrawPath(_skPath, pen.Paint);
        }

        public void OnUndo()
        {
        }

        public void OnRedo()
        {
        }

        public GeoRectangle? GetBounds()
        {
            return GeoArea;
        }

        void ISketchCommand.Serialize(BinaryWriter writer)
        {
        }
    }
}
