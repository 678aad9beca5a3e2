using System;
using System.Drawing;

namespace lorriRo
{
    public partial class AviationMap
    {
        public partial class MeasureTool
        {
            /// <summary>
            /// The one measure tool of the map.
            /// </summary>
            public static readonly MeasureTool Instance = new MeasureTool();

            /// <summary>
            /// Recomputes the screen points from the measured coordinates and the distance and
            /// bearing between them (magnetic when the settings say so), then redraws.
            /// </summary>
            public void RefreshPoints()
            {
                var projection = AviationMap.Instance.Projection;
                int x1, y1, x2, y2;
                projection.CoordToScreenXY(Coord1, out x1, out y1);
                projection.CoordToScreenXY(Coord2, out x2, out y2);
                Point1 = new Point(x1, y1);
                Point2 = new Point(x2, y2);

                Utilities.Geo.FindDistanceCourse(Coord1, Coord2, out GeoDistance, out Bearing);
                if (CurrentState.Settings.MagneticBearings)
                    Bearing = Utilities.Geo.ConvertTrueToMagnetic(Bearing, Coord1);
                NextCoord1 = Coord1;
                NextCoord2 = Coord2;
                NextGeoDistance = GeoDistance;
                NextBearing = Bearing;

                AviationMap.Instance.Presentation.RefreshPresentation("MeasureToolRefreshed");
            }

            /// <summary>
            /// Draws the ruler while it is visible: a line between the two measured points (held
            /// as coordinates, so it follows pans and zooms), the end points (point 1 in red) and
            /// a box with the distance and bearing. Returns true while a gesture is still
            /// updating it, so the caller keeps redrawing.
            /// </summary>
            public bool Draw(Graphics g, bool isQuickDraw)
            {
                if (!IsVisible || Time.ApplicationTime < EarliestDrawTime || !Coord1.IsValid || !Coord2.IsValid)
                    return false;

                var projection = AviationMap.Instance.Projection;
                int x1, y1, x2, y2;
                projection.CoordToScreenXY(Coord1, out x1, out y1);
                projection.CoordToScreenXY(Coord2, out x2, out y2);
                // The screen points follow the coordinates, so drag hit tests use where the ends
                // are drawn now.
                Point1 = new Point(x1, y1);
                Point2 = new Point(x2, y2);

                if (isQuickDraw)
                {
                    g.DrawLine(_quickLine, x1, y1, x2, y2);
                }
                else
                {
                    g.DrawLine(_fatLine, x1, y1, x2, y2);
                    g.DrawLine(iPens.Yellow_Width4, x1, y1, x2, y2);
                }

                int radius = Constants.IsSmallScreen ? 14 : 11;
                g.FillEllipse(_outlineBrush, x2 - radius, y2 - radius, radius * 2, radius * 2);
                g.FillEllipse(iBrushes.Yellow, x2 - radius + 3, y2 - radius + 3, radius * 2 - 6, radius * 2 - 6);
                g.FillEllipse(_outlineBrush, x1 - radius, y1 - radius, radius * 2, radius * 2);
                g.FillEllipse(iBrushes.Red, x1 - radius + 3, y1 - radius + 3, radius * 2 - 6, radius * 2 - 6);

                string suffix = CurrentState.Settings.MagneticBearings ? "(M)" : "(T)";
                string text = GeoDistance.ToString() + "\n" + Bearing.Degrees360 + "°" + suffix;
                iFont font = iFonts.Tahoma18Bold;
                Size size = font.MeasureText(text);
                // The box sits beside the middle of the line, clear of the line itself.
                int boxX = (x1 + x2) / 2 + radius;
                int boxY = (y1 + y2) / 2 - size.Height / 2;
                Rectangle r = new Rectangle(boxX, boxY, size.Width + 6, size.Height + 5);
                g.FillRectangle(_labelBrush, r);
                g.DrawRectangle(TextBoxOutline, r);
                r.X += -1;
                r.Y += +2;
                iFont.Drawing.DrawText(text, font, g.Canvas, iColors.Black, r, true, 1f);

                return IsAcceptingUpdates;
            }
        }
    }
}
