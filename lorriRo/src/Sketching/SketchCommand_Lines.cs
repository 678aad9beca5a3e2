/*
 * A freehand pen or highlighter stroke stored as geographic coordinates. While drawing,
 * AddPathPoint appends to the shared static s_BuiltPath buffer, up to 255 points; it skips points
 * closer than about a pen width and replaces near-collinear middle points. OnCommandCompleted
 * collapses tiny strokes to a single dot and copies the used points into a private array, freeing
 * the shared buffer for the next stroke. Render projects the points and picks dot, polyline,
 * highlighter or outline drawing from PenWidth and the static flags. FindDistanceBaseUnitsSquared
 * supplies a hit-test distance.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.OS;

using SkiaSharp;

namespace lorriRo.Sketching
{

    public class SketchCommand_Lines : ISketchCommand
    {
        // Const 
        public const int MaxPathPoints    = 255;

        // Data
        public byte PenWidth              = 2;
        public byte PenColorIndex         = 0;
        public byte ScaledPenWidth        = 2;
        public byte ScaledDotWidth        = 1;
        public byte PenOpacity            = 0;
        /// <summary>
        /// Number of valid entries in _path. It is a byte, which is why the cap MaxPathPoints is
        /// 255.
        /// </summary>
        public byte PathCount             = 0;
        /// <summary>
        /// Starts as the shared static buffer, so a stroke in progress writes into s_BuiltPath
        /// until OnCommandCompleted copies it out.
        /// </summary>
        public Coordinate[] _path         = s_BuiltPath;
        /// <summary>
        /// Screen-space buffer reused across renders; it is passed by ref so the projection helper
        /// can fill or replace it.
        /// </summary>
        SKPoint[] _points;

        // Members
        List<Coordinate> _pointsRemoved  = new( );

        // Serialize
        public SketchCommandType CommandType => SketchCommandType.Lines;
        public bool IsErased { get; set; }
        /// <summary>
        /// Widths above 10 select the highlighter pens and transparent drawing. For example, 12 is
        /// a highlighter and 10 is a normal pen.
        /// </summary>
        public bool IsHighlighter => PenWidth > 10;
        public bool UsesGraphics => false;
        public bool ShouldBeSerialized { get => !IsErased; }

        // Render parameters
        static public bool IsDarkMode           = false;
        static public uint HighlightThreshold   = 252;
        static public bool IsOutlineMode        = false;


        /// <summary>
        /// Order: PenWidth, PenColorIndex, PenOpacity, PathCount, then each coordinate in base
        /// units. Every _path entry is written, which matches PathCount only once the array has
        /// been trimmed by OnCommandCompleted or Deserialize.
        /// </summary>
        void ISketchCommand.Serialize( BinaryWriter writer )
        {
            writer.Write( PenWidth) ;
            writer.Write( PenColorIndex) ;
            writer.Write( PenOpacity) ;
            writer.Write( PathCount) ;

            foreach( var coord in _path )
                coord.SerializeBaseUnits( writer);
        }

        static public SketchCommand_Lines Deserialize( BinaryReader reader )
        {
            // The constructor takes the current width and color from SketchModeManager.Instance;
            // the stored bytes then overwrite them.
            SketchCommand_Lines command = new( );

            command.IsErased       = false; 
            command.PenWidth       = reader.ReadByte();
            command.PenColorIndex  = reader.ReadByte();
            command.PenOpacity     = reader.ReadByte();
            command.PathCount      = reader.ReadByte();

            var count       = command.PathCount;
            // count - 1 + 1 is just count, so the array is sized exactly and _path.Length equals
            // PathCount. A count of 0 gives an empty array.
            command._path   = new Coordinate[count-1+1];

            for( int i = 0; i < count; i++ )
            {
                var coord           = Coordinate.FromDeserialization(reader);
                command._path[i]    = coord;
            }

            return command;
        }

        public SketchCommand_Lines()
        {
            // A new stroke starts flagged as erased. The flag is cleared once a third point goes
            // through the collinearity check, or when the command completes.
            IsErased        = true;
            PenWidth        = SketchModeManager.Instance.CurrentWidth;
            PenColorIndex   = SketchModeManager.Instance.CurrentColorIndex;
        }

        /// <summary>
        /// Returns false only when PathCount has reached 255. A point skipped for being too close
        /// still returns true.
        /// </summary>
        public bool AddPathPoint(Coordinate coord)
        {
            if( PathCount >= MaxPathPoints)
            {
                return false;
            }

            // Ignore pen locations that are too close together (on long path)
            if( PathCount >= 1 )
            {
                var ftPerPixelX     = AviationMap.Instance.ApproxDistancePerPixelX( coord );
                // Example: ScaledPenWidth 2 gives 1 + 1 = 2 pixels; 40 would give 21, capped at
                // 14. With 50 ft per pixel, minDist is 100 ft, so a point 80 ft from the last one
                // is ignored.
                int penWidthInPixels = 1 + (ScaledPenWidth >> 1);
                if( penWidthInPixels > 14)
                    penWidthInPixels = 14;
                                   
                int minDist     = penWidthInPixels * ftPerPixelX.Feet;

                var prevCoord   = _path[ PathCount - 1];
                if( Utilities.Geo.FindDistance(coord, prevCoord).Feet <  minDist )
                {              
                    return true;
                }

                // Check if previous point is in a line from the prior previous point
                if( PathCount >= 2 )
                {
                    IsErased  = false;
                    var doAdd       = true;

                    var ppCoord     = _path[ PathCount - 2];
                    var lineFinder  = new MathUtil.DistanceFromLineCalculator( ppCoord, coord, Coordinate1.FromBaseUnits( 1966080 ), true );
                    _pointsRemoved.Add( prevCoord);

                    // Check if all points can be removed.  Start with closest to line end 
                    Coordinate lineCoord;
                    var useCoord        = Coordinate.Null;
                    int maxPointDist    = minDist;
                    foreach( var ptsCoord in _pointsRemoved)
                    {
                        var lineDist    = lineFinder.FindNormalizedDistanceFromStartLocation(ptsCoord, out lineCoord);
                        if( lineDist._Units > 0 && lineDist._Units < 1024 )
                        {
                            var pointDist = Utilities.Geo.FindDistance(ptsCoord,lineCoord);
                            if( pointDist.Feet >= maxPointDist)
                            {
                                maxPointDist    = pointDist.Feet;
                                useCoord        = ptsCoord;
                                doAdd           = false;
                            }
                        }
                        else
                        {
                            doAdd = false;
                            break;
                        }
                    }

                    if( doAdd )
                    {
                        PathCount--;                       
                    }
                    else
                    {
                        _pointsRemoved.Clear( );

                        if( useCoord.IsValid)
                        {
                            _path[ PathCount - 1 ] = useCoord;
                        }
                    }
                }
            }

            // True when _path is a trimmed array, after OnCommandCompleted or Deserialize, and
            // more points arrive. _path is switched back to the shared buffer, which is not copied
            // into, and the stroke is flagged erased until it completes again.
            if( PathCount >= _path.Length )
            {
                Log.InfoFlush( "Sketch - resuming previous Line: {0} vs {1}", PathCount, s_BuiltPath.Length);           
                _path       = s_BuiltPath;
                IsErased    = true;
            }


            _path[ PathCount] = coord;
            PathCount++;

            if( PathCount % 10 == 0 )
                Log.InfoFlush( "Sketch - Adding Points to command: {0}", PathCount);

            return true;
        }

        // Find the shortest distance to a point in the line.
        public int FindDistanceBaseUnitsSquared( Coordinate coord, int bitShifts, int pixelSizeBU)
        {
            Coordinate curCoord         = Coordinate.Null;

            Coordinate1 accuracy = Coordinate1.FromDegrees( 10, true );
            long minDist   = long.MaxValue;
            Coordinate pt  = Coordinate.Null;

            for( int i = 0; i < PathCount; ++i )
            {
                var line        = _path[ i];
                var useLinePt   = true;

                // See if point falls between previous and last
                if( curCoord.IsValid )
                {
                    var calc    = new MathUtil.DistanceFromLineCalculator( curCoord, line, accuracy, true );
                    calc.InitializeForFindingIntersections();

                    var nd      = calc.FindNormalizedDistanceFromStartLocation( coord, out var d_pt );
                    if (nd._Units >= 0 && nd._Units <= 1024)
                    {
                        useLinePt   = false;
                        long dSqrd  = Utilities.Geo.FindDistance_SquaredUnits(coord, d_pt);

                        if( dSqrd < minDist)
                        {
                            minDist = dSqrd;
                            pt      = d_pt;
                        }
                    }
                }

                if( useLinePt )
                {
                    // Find distance to the line point 
                    long dist = Utilities.Geo.FindDistance_SquaredUnits( coord, line );

                    if( dist < minDist)
                    {
                        minDist = dist;
                        pt      = line;
                    }
                }

                // Save for next loop
                curCoord = line;
            }

            if( pt.IsNull )
                return int.MaxValue;      

            long halfWith = ScaledPenWidth*pixelSizeBU*3>>3;
            var threshold = halfWith*halfWith;
            minDist -= threshold;

            if( bitShifts > 0 )
                minDist >>= bitShifts;

            if( minDist >= int.MaxValue )
                minDist = int.MaxValue;

            return (int)minDist;
        }

        /// <summary>
        /// Returns Coordinate.Null for an empty path.
        /// </summary>
        public Coordinate FinalPathPoint( )
        {
            if( PathCount < 1 )
                return Coordinate.Null;

            return _path[ PathCount - 1];
        }

        /// <summary>
        /// Strokes of up to 4 points whose every point lies within penBorder pixels of the first
        /// collapse to a single dot. penBorder example with ScaledPenWidth 2: compact layout 6,
        /// small screen 15, otherwise 9. At 40 ft per pixel, 9 gives 360 ft.
        /// </summary>
        public void OnCommandCompleted( )
        {
            // Enable so it will render. 
            IsErased    = false;

            // If the path is very short, see if points are too close together
            if( PathCount <= 4 )
            {
                int penBorder;
                if( Constants.IsCompactLayout)
                    penBorder   = 6 + (ScaledPenWidth>>3);
                else
                    penBorder   = (Constants.IsSmallScreen ? 15 : 9) + (ScaledPenWidth>>3);

                var compFt      = AviationMap.Instance.ApproxDistancePerPixelX( _path[0] );
                int minDist     = penBorder * compFt.Feet;

                bool isLarger  = false;
                for( int i = 1; i < PathCount; ++i )
                {
                    if( Utilities.Geo.FindDistance(_path[0], _path[i]).Feet >= minDist )
                    {
                        isLarger = true;
                        break;
                    }
                }

                if( !isLarger )
                {
                    PathCount = 1;
                }
            }

            // Free the static memory and save just what we need.
            var path    = new Coordinate[ PathCount];
            Array.Copy( _path, path, PathCount);
            _path       = path;
        }    

        /// <summary>
        // Stop overflow of points when someone is slowly drawing 
        /// </summary>
        static Coordinate[] s_BuiltPath = new Coordinate[ MaxPathPoints];

        //-------------------------
        // Rendering Implementation

        /// <summary>
        /// Render into draw context at pixel coordinates. (Simple Line Version)
        /// </summary>
        public void Render( SketchLayer layer, Map map, iSKCanvas canvas, uint[] highlighterMask)
        {
            // Order: an empty path returns; outline mode with PenWidth 0 draws nothing; the color
            // index is clamped; then highlighter, single dot, outline, normal polyline. An
            // exception is logged and resets PenColorIndex to 0.
            try
            {
                if( PathCount < 1)
                    return;

                if( IsOutlineMode && PenWidth == 0)
                    return;

                var userPens  = IsHighlighter ? layer.HighlighterColors : layer.PenColors;
                // Example: with 6 pens an index of 9 becomes 5. The clamp is written back into the
                // field, so it persists.
                if( PenColorIndex > userPens.Length-1)
                    PenColorIndex = (byte) (userPens.Length-1);

                var skColor      = userPens[ PenColorIndex].Color;
                var paintColor  = IsDarkMode ? System.Drawing.Color.White : System.Drawing.Color.Black;

                Map.Drawing.FastGeopointArraytoPointArray( _path, ref _points, map.Projection, PathCount);

                var iCanvas   = canvas;
                                
                // Special drawing  for highlighter    
                if( IsHighlighter )
                {                    
                    if (PathCount == 1)
                    {
                        // For circles, since there is one dot, draw it bigger than the lines
                        int dotWidth    = 2 + (ScaledDotWidth*5>>3);
                        ImageUtility.DrawTransparentDots( iCanvas, skColor, _points, dotWidth, highlighterMask, IsDarkMode, HighlightThreshold, paintColor);
                    }
                    else
                    {
                        // Draw polyline
                        ImageUtility.DrawTransparentLines( iCanvas, skColor, _points, ScaledDotWidth, highlighterMask, IsDarkMode, HighlightThreshold, paintColor);

                        // Draw circle
                        int dotWidth    = 1 +(ScaledDotWidth>>1);
                        ImageUtility.DrawTransparentDots( iCanvas, skColor, _points, dotWidth, highlighterMask, IsDarkMode, HighlightThreshold, paintColor);
                    }
                    return;
                }

                // Normal pen
                if (PathCount == 1)
                {
                    // Draw a dot for 1 point
                    int dotWidth    = 1 + ScaledDotWidth;         
                    if( Constants.IsSmallScreen)
                        dotWidth++;

                    if( IsOutlineMode )
                    {
                        // Border grows with size: 2 becomes 3, 5 becomes 7, 12 becomes 15. The dot
                        // is drawn in black, so outline mode draws the border only.
                        int borderAdd = dotWidth <= 2 ? 1 : (dotWidth >= 10 ? 3 : 2);
                        dotWidth += borderAdd;

                        ImageUtility.DrawDots( iCanvas, SKColors.Black, _points, dotWidth, IsDarkMode, HighlightThreshold, paintColor );
                    }
                    else
                    {
                        if( map.QuickDrawMode)
                        {
                            // Quarter size in quick draw, with a minimum of 1: 3 >> 2 = 0, which
                            // becomes 1.
                            dotWidth = dotWidth >> 2;
                            if( dotWidth == 0 )
                                dotWidth = 1;
                        }

                        ImageUtility.DrawDots( iCanvas, skColor, _points, dotWidth, IsDarkMode, HighlightThreshold, paintColor );
                    }
                    return;
                }               

                // POLYLINE: 

                // Draw the polyline outline
                if( IsOutlineMode)
                {                  
                    // Black outline only: joint dots of (width + border) >> 1 when the width is
                    // above 1, and lines of width + border. The coloured stroke is not drawn in
                    // this mode.
                    int borderWidth = ScaledPenWidth>= 4 ? 4 : 2;

                    // Clip off the points if mode width is 1 since it is already small
                    var skCanvas1 = canvas;
                    if( ScaledPenWidth > 1)
                        ImageUtility.DrawDots( skCanvas1, SKColors.Black, _points, (ScaledPenWidth+borderWidth)>>1, IsDarkMode, HighlightThreshold, paintColor );

                    ImageUtility.DrawLines( skCanvas1, SKColors.Black, _points, ScaledPenWidth + borderWidth, false );
                    return;
                }

                // Normal polyline
                if( ScaledPenWidth >= 4 && ! map.QuickDrawMode)
                    ImageUtility.DrawDots( iCanvas, skColor, _points, ScaledPenWidth>>1, IsDarkMode, HighlightThreshold, paintColor, 1);

                var width = ScaledPenWidth;
                if( map.QuickDrawMode)
                    width = (byte) (width >= 5 ? 2 : 1);

                ImageUtility.DrawLines( iCanvas, skColor, _points, width, false);
            }
            catch(Exception ex)
            {
                Log.Error("SketchLines.Render() - failed: {0}, {1}", this, ex);
                PenColorIndex = 0;
            }
        }

        public void OnUndo()
        {
        }

        public void OnRedo()
        {
        }

        /// <summary>
        /// Null for an empty path; otherwise grows from the first point to cover every point up to
        /// PathCount.
        /// </summary>
        public GeoRectangle? GetBounds()
        {
            if( PathCount < 1 )
                return null;

            Coordinate firstPoint   = _path[ 0 ];
            GeoRectangle bounds     = new(firstPoint,firstPoint);
            for( int i = 1; i < PathCount; ++i )
            {
                var point = _path[ i ];
                bounds.ExtendIfNeeded( point );
            }

            return bounds;
        }
    }
}
