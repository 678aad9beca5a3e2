using System;
using System.Collections.Concurrent;
using System.Drawing;
using Android.Views;
using SkiaSharp;
using lorriRo.SKExtensions;
using static lorriRo.NavDB;


namespace lorriRo.Forms
    {
    /// <summary>
    /// Value type built once per Android MotionEvent. It keeps only the action kind, the pointer
    /// count, the raw position and the first two pointer coordinates.
    /// </summary>
    public struct TouchEvent
        {
        public int ID;

        public enum ActionType : byte
            {
            _Unknown = 0,
            Down, Move, Up
            }
        public TouchEvent.ActionType Action;
        public Boolean IsPointer2Down;
        public Boolean IsPointer2Up;
        public Int32 PointerCount;
        public PointF RawPos;
        public Time TimeStamp;

        public PointF Coord1;        // the coordinates of the first pointer, which is the "mouse" position.
        public PointF Coord2;

        /// <summary>
        /// Shared by every instance and incremented with no locking, so IDs stay unique only while
        /// events are built on one thread.
        /// </summary>
        private static Int32 s_EventID = 0;
        /// <summary>
        /// One reused PointerCoords buffer avoids an allocation per event. It is overwritten on
        /// each read, so it is not reentrant.
        /// </summary>
        private static MotionEvent.PointerCoords s_Coords = new MotionEvent.PointerCoords();
        public TouchEvent(MotionEvent e)
            {
            // The post-increment means the first event gets ID 0 and the counter moves on by one
            // per constructed event.
            ID = s_EventID++;               // Increment it after using it.  Zero is the first "error."
            TimeStamp = Time.ApplicationTime;
            IsPointer2Down = false;         // This is only true on down events.
            IsPointer2Up = false;           // This is only true on up events.

            // Comparison is against the whole Action value, so any action code not listed here
            // ends up as _Unknown.
            if (e.Action == MotionEventActions.Move)
                Action = TouchEvent.ActionType.Move;
            else if (e.Action == MotionEventActions.Down || e.Action == MotionEventActions.PointerDown || (int)e.Action == 261)
                {
                Action = TouchEvent.ActionType.Down;
                // Only raw action 261 sets this flag. A plain Down or PointerDown leaves it false.
                IsPointer2Down = ((int)e.Action == 261);
                }
            else if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.PointerUp || (int)e.Action == 262)
                {
                Action = TouchEvent.ActionType.Up;
                // Only raw action 262 sets this flag. A plain Up or PointerUp leaves it false.
                IsPointer2Up = ((int)e.Action == 262);
                }
            else
                Action = TouchEvent.ActionType._Unknown;

            PointerCount = e.PointerCount;
            RawPos = new PointF(e.RawX, e.RawY);

            // Pointer index 0 is always read, so the event must carry at least one pointer.
            e.GetPointerCoords(0, s_Coords);
            Coord1 = new PointF(s_Coords.X, s_Coords.Y);
            if (e.PointerCount > 1)
                {
                e.GetPointerCoords(1, s_Coords);
                Coord2 = new PointF(s_Coords.X, s_Coords.Y);
                }
            else
                {
                // The sentinel -99999 marks "no second pointer". Callers should test PointerCount
                // rather than treat this as a real position.
                Coord2 = new PointF(-99999, -99999);
                }
            }
#region ---------- ToString will help in debugging -----------
        public override String ToString()
            {
            if (PointerCount == 1)
                return "Touch-" + Action.ToString() + "(" + RawPos.X + ", " + RawPos.Y + ") - " + TimeStamp;

            return "Touch# " + PointerCount + "-" + Action.ToString() + "(" + RawPos.X + ", " + RawPos.Y + ") - " + TimeStamp;
            }
#endregion
        }
    }

namespace lorriRo.Forms
    {
    /// <summary>
    /// Draws the highlight circle and the optional leader line from LineStart onto the layer
    /// manager's merged image. LastCirclePosition is static, so all instances share the last drawn
    /// screen position.
    /// </summary>
    internal class ObjectHightLighter
        {
        public static iPen Pen = iPens.HighlightedObject;
        public static iPen PenOutline = iPens.HighlightedObjectOutline;   // PenOutline thinner to prepare for the wider pen to have outline.

        public Coordinate LastCircleCenter;
        public SKPoint LineStart;          // will be major center of ellipse or circle
        public Int32 HalfFormWidth;        // specific to ellipse, will be MajorRadius.
        public Boolean DidDrawLine;
        public Boolean IsQuickDraw;        // When this is true, we don't draw a line.
        public Boolean DisableLine;        // basically there are two consumers of this class circles and fixes.  For fixes, we don't want to draw lines.  
        public static Distance CurrentPixelSize;
        public static SKPoint? LastCirclePosition = null;

        private SKPoint? _mouseDownPoint = null;
        private Airport.Header _lastSelectedAirport;
        
        public ObjectHightLighter(Boolean disableLine)
            {
            DisableLine = disableLine;
            }

        /// <summary>
        /// Circles the airport, with the leader line from the form, and returns true. An airport
        /// with no valid location is not drawn and gives false. With the fuel price shown beside
        /// the airport, the circle is made wide enough to take in the price label.
        /// </summary>
        public Boolean HighlightAirport(ImageLayerManager ilm, Airport.Header airport, Boolean isFuelPriceShown)
            {
            if (!airport.IsValid)
                {
                return false;
                }
            DrawCircle(ilm, airport.Location, 3000, isFuelPriceShown ? 25 : 12);
            return true;
            }

        public void DrawCircle(ImageLayerManager ilm, Coordinate coord, Int32 radiusFeet, Int32 minPixelRadius)
            {
            DrawCircle(ilm, coord, radiusFeet, minPixelRadius, true, true);
            }
        public void DrawCircle(ImageLayerManager ilm, Coordinate coord, Int32 radiusFeet, Int32 minPixelRadius, Boolean drawCircle, Boolean drawLine)
            {
            // Ok, this coodinate could change after a mouse move.  But I still need it.  Store.
            LastCircleCenter = coord;
            // Radii under 20 feet are raised to 20, so a zero or negative radius still gives a
            // positive pixel size before the minPixelRadius floor.
            if (radiusFeet < 20)
                {
                radiusFeet = 20;
                }
            if (DisableLine)
                {
                drawLine = false;
                }

            // Figure out what will be the center position of the circle.
                // Always that's the location as of the current mouse up.
            // BUT!  If live map is scrolling, that location changes.  Where is it now?  That location will be different by how much we are scrolling.
            AviationMap aviationMap = AviationMap.Instance;
            Map map = aviationMap._map;
            // CurrentPixelSize must be set first. A zero Feet value divides to infinity and
            // Convert.ToInt32 throws. Example: 2000 ft at 50 ft per pixel gives 40 px, unless
            // minPixelRadius is larger.
            Int32 pixelRadius = Math.Max(minPixelRadius, Convert.ToInt32((Double)radiusFeet / ObjectHightLighter.CurrentPixelSize.Feet));

            Single x, y;  // at what X,Y to draw the circle.  Center is X,Y.
            SKPoint currentPoint = Platform.Instance.MousePosition.ToSK();
            var mouseDownPoint = aviationMap._moveStartPoint.ToSK();
            // While the map is being dragged, and not by a route drag, the circle follows the
            // finger. The projection is bypassed: the drag offset is added to the last position
            // drawn with the mouse up.
            if (aviationMap.MouseIsDown && !aviationMap.IsRouteDragging)
                {
                // With no earlier mouse-up position to offset from, nothing is drawn during this
                // drag.
                if (!ObjectHightLighter.LastCirclePosition.HasValue)
                    {
                    return;
                    }

                if (_mouseDownPoint == null)
                    {
                    _mouseDownPoint = mouseDownPoint;
                    }

                // A new press point means a different drag from the one this instance recorded, so
                // the circle is skipped rather than offset from the wrong origin.
                if (_mouseDownPoint != mouseDownPoint)
                    {
                    return;
                    }
                // Example: last position (300,200), pressed at (100,100), now at (130,90), so the
                // circle is drawn at (330,190).
                x = (Single)(ObjectHightLighter.LastCirclePosition.Value.X + (currentPoint.X - mouseDownPoint.X));
                y = (Single)(ObjectHightLighter.LastCirclePosition.Value.Y + (currentPoint.Y - mouseDownPoint.Y));
                }
            else
                {
                map.Projection.CoordToScreenXY_Precise(coord, out x, out y);

                // The position and the press point are stored only with the mouse up. During a
                // route drag the circle is projected but the stored origin is left alone.
                if (aviationMap.MouseIsDown == false)
                    {
                    ObjectHightLighter.LastCirclePosition = new SKPoint(x, y);
                    _mouseDownPoint = null;
                    }
                }

            lorriRo.Application.AppLogic.FocalPoint locOfInterest = CurrentState.App.LocationOfInterest;
            // This runs only when the circle is actually placed; the early returns above skip it.
            locOfInterest.SetCoordinate(coord, "ObjHighLt-DrawCirc");

            DrawCircle(ilm, x, y, pixelRadius, minPixelRadius, drawCircle, drawLine);
            }

        public void DrawCircle(ImageLayerManager ilm, Single x, Single y, Int32 pixelRadius, Int32 minPixelRadius, Boolean drawCircle, Boolean drawLine)
            {
            // Truncates toward zero instead of rounding, so fractional screen positions can shift
            // by up to one pixel.
            this.DrawCircle(ilm, (Int32)x, (Int32)y, pixelRadius, minPixelRadius, drawCircle, drawLine);
            }
        public void DrawCircle(ImageLayerManager ilm, Int32 x, Int32 y, Int32 pixelRadius, Int32 minPixelRadius, Boolean drawCircle, Boolean drawLine)
            {
            // With base zoom the leader line is always suppressed. The center is rescaled about
            // BaseImageZoomCenterPoint only when no location of interest is set.
            if (ilm.BaseZoom != 1)
                {
                drawLine = false;

                Coordinate location = CurrentState.App.LocationOfInterest.Coordinate;
                if (location.IsNull)
                    {
                    Int32 deltaX = (x - ilm.BaseImageZoomCenterPoint.X),     // Points are local to the group layer image.  In case the image isn't square.
                          deltaY = (y - ilm.BaseImageZoomCenterPoint.Y);
                    // Example: center 400, x 500, zoom 2 gives 400 + 200 = 600.
                    x = (ilm.BaseImageZoomCenterPoint.X + (Int32)(deltaX * ilm.BaseZoom));
                    y = (ilm.BaseImageZoomCenterPoint.Y + (Int32)(deltaY * ilm.BaseZoom));
                    }
                pixelRadius = (Int32)(pixelRadius * ilm.BaseZoom);
                // The radius is clamped again because scaling by a zoom below 1 can push it under
                // the minimum.
                if (pixelRadius < minPixelRadius)
                    pixelRadius = minPixelRadius;
                }
            if (IsQuickDraw == true)
                {
                drawLine = false;
                }

            Graphics g = ilm.MergedImageG;

            Single deltaX1 = x - LineStart.X;
            Single deltaY1 = y - LineStart.Y;
            Single distanceFromLineStartToCircleCenter = (Single)Math.Sqrt((deltaX1 * deltaX1) + (deltaY1 * deltaY1));
            DidDrawLine = false;
            // The line is drawn only when the circle lies wholly outside the LineStart form
            // radius. Otherwise the two overlap and DidDrawLine stays false.
            if (distanceFromLineStartToCircleCenter > pixelRadius + HalfFormWidth)
                {
                if (drawLine == true)
                    {
                    // This is the reciprocal of the distance. It is safe here because the test
                    // above guarantees a distance greater than zero.
                    Single desiredDistForLine = 1 / (distanceFromLineStartToCircleCenter);
                    PointF unitVector = new PointF(deltaX1 * desiredDistForLine, deltaY1 * desiredDistForLine);
                    Int32 rectHalfwidth = HalfFormWidth;
                    Int32 rectHalfHght = HalfFormWidth;
                    // The line runs from the edge of the form (HalfFormWidth along the unit
                    // vector) to the near edge of the circle. Example: start (0,0), circle
                    // (300,400) r 20, half width 50 gives (30,40) to (288,384).
                    Single lineX = (LineStart.X + (Int32)(unitVector.X * rectHalfwidth));
                    Single lineY = (LineStart.Y + (Int32)(unitVector.Y * rectHalfHght));
                    Int32 cirX = (x - (Int32)(unitVector.X * pixelRadius));
                    Int32 cirY = (y - (Int32)(unitVector.Y * pixelRadius));
                    Boolean isFromBottom = lineY > cirY;
                    // Only a change of side triggers a map redraw, so an unchanged side costs no
                    // repaint.
                    if (isFromBottom != NavaidLayer.IsHighlightLineFromBottom)
                        {
                        NavaidLayer.IsHighlightLineFromBottom = isFromBottom;
                        AviationMap.Instance.SetMapChanged("ToggleFixLabels");
                        }
                    // The outline pen is drawn first so the main pen is painted on top of it.
                    if (PenOutline != null)
                        {
                        g.DrawLine((iPen._Pen)(PenOutline), lineX, lineY, cirX, cirY);
                        }
                    g.DrawLine((iPen._Pen)(Pen), lineX, lineY, cirX, cirY);
                    DidDrawLine = true;
                    }
                }

            if (drawCircle == true)
                {
                if (PenOutline != null)
                    {
                    g.DrawEllipse((iPen._Pen)PenOutline, x - pixelRadius, y - pixelRadius, pixelRadius * 2, pixelRadius * 2);
                    }
                g.DrawEllipse((iPen._Pen)Pen, x - pixelRadius, y - pixelRadius, pixelRadius * 2, pixelRadius * 2);
                }
            }
        }
    }
