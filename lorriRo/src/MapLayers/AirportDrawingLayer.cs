#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.VisualBasic;
using SkiaSharp;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Draws the airports of its Airports list: each runway as a bar between its two ends and,
    /// as the Show settings say, the identifier, the name and the runway end IDs. An airport with
    /// no runway known to the metre is drawn as a ring at its location, unless
    /// HideWithoutRunwaylatlon is set. UseDefault shows a label from zoom level
    /// DefaultLabelZoomLevel in.
    /// </summary>
    public class AirportDrawingLayer : Map.VectorLayer
    {
        #region iVariables
        public const int DefaultLabelZoomLevel = 14;

        public List<Airport.Header> Airports = new List<Airport.Header>();

        public bool HideWithoutRunwaylatlon;
        public TriState ShowIdentifier = TriState.UseDefault;
        public TriState ShowName = TriState.UseDefault;
        public TriState ShowRunwayID = TriState.UseDefault;

        private static readonly iPen s_runwayOutline = new iPen(new iColor(iColors.Black, iColors.Gray_Dark), 7, false);
        private static readonly iPen s_runwayPen = new iPen(new iColor(iColors.Magenta, iColors.Magenta), 4, false);
        private static readonly iColor s_labelColor = new iColor(iColors.Magenta, iColors.Magenta);
        private static readonly iBrush s_labelBackground = iBrush.Create(new iColor(iColors.White, iColors.Black));
        #endregion

        public AirportDrawingLayer() : this(Map.VectorLayer.Type.AirportDrawing)
        {
        }

        protected AirportDrawingLayer(Map.VectorLayer.Type type) : base(type)
        {
        }

        public override void Render(Map map)
        {
            if (IsGLEnabled)
                AddRenderTask(Name, null, () => _Render(map));
            else
                _Render(map);
        }

        /// <summary>
        /// The airports drawn by this render.
        /// </summary>
        protected virtual List<Airport.Header> GetAirportsToDraw(Map map)
        {
            return Airports;
        }

        /// <summary>
        /// Called with each airport drawn, its label (may be empty) and the label's screen point;
        /// returns true when the layer keeps the label to draw it later.
        /// </summary>
        protected virtual bool OnAirportDrawn(Airport.Header airport, string label, Point labelPoint)
        {
            return false;
        }

        /// <summary>
        /// Called after each render.
        /// </summary>
        protected virtual void OnRenderComplete()
        {
        }

        private void _Render(Map map)
        {
            var airports = GetAirportsToDraw(map);
            if (airports == null)
                return;
            var g = map.ImageManager.BaseImageG;
            int zoomLevel = map.MapInfo.ZoomLevel;
            foreach (var airport in airports)
            {
                if (airport.IsNull)
                    continue;
                var details = airport.MoreInfo;
                bool hasRunways = false;
                if (details != null)
                {
                    foreach (var rwy in details.Runways)
                    {
                        if (rwy.IsRunwayEstimated && HideWithoutRunwaylatlon)
                            continue;
                        hasRunways |= _DrawRunway(map, g, rwy, _IsShown(ShowRunwayID, zoomLevel));
                    }
                }

                int x, y;
                map.Projection.CoordToScreenXY(airport.Location, out x, out y);
                if (!hasRunways)
                {
                    if (HideWithoutRunwaylatlon)
                        continue;
                    g.DrawEllipse(s_runwayOutline, x - 8, y - 8, 16, 16);
                    g.DrawEllipse(s_runwayPen, x - 8, y - 8, 16, 16);
                }

                string label = "";
                if (_IsShown(ShowIdentifier, zoomLevel))
                    label = (string)airport.AirportCode;
                if (_IsShown(ShowName, zoomLevel))
                    label = label.Length > 0 ? label + "\n" + (string)airport.AirportName : (string)airport.AirportName;
                var labelPoint = new Point(x, y + 12);
                if (!OnAirportDrawn(airport, label, labelPoint))
                    _DrawLabel(g, label, labelPoint);
            }
            OnRenderComplete();
        }

        /// <summary>
        /// Draws the runway bar (and its end IDs); returns false when neither end is known.
        /// </summary>
        private static bool _DrawRunway(Map map, Graphics g, AirportRunway rwy, bool showIDs)
        {
            if (!rwy.BaseEnd.Location.IsValid || !rwy.ReciprocalEnd.Location.IsValid)
                return false;
            int x1, y1, x2, y2;
            map.Projection.CoordToScreenXY(rwy.BaseEnd.Location, out x1, out y1);
            map.Projection.CoordToScreenXY(rwy.ReciprocalEnd.Location, out x2, out y2);
            g.DrawLine(s_runwayOutline, x1, y1, x2, y2);
            g.DrawLine(s_runwayPen, x1, y1, x2, y2);
            if (showIDs)
            {
                // Each end's ID is written just beyond that end, on the runway's axis.
                double len = Math.Max(1, Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)));
                int ox = (int)((x1 - x2) * 14 / len), oy = (int)((y1 - y2) * 14 / len);
                _DrawLabel(g, rwy.BaseEnd.ID, new Point(x1 + ox, y1 + oy - 7));
                _DrawLabel(g, rwy.ReciprocalEnd.ID, new Point(x2 - ox, y2 - oy - 7));
            }
            return true;
        }

        /// <summary>
        /// Draws the traffic pattern side of each runway end: a bracket beside the first half of
        /// the runway, on the left of the landing direction, or on the right for an end with
        /// right traffic. Draws on g, or on the map's base image when g is null.
        /// </summary>
        public static void DrawPatternIndicators(Map map, AirportRunway rwy, iPen pen, Graphics g)
        {
            if (!rwy.BaseEnd.Location.IsValid || !rwy.ReciprocalEnd.Location.IsValid)
                return;
            g = g ?? map.ImageManager.BaseImageG;
            int x1, y1, x2, y2;
            map.Projection.CoordToScreenXY(rwy.BaseEnd.Location, out x1, out y1);
            map.Projection.CoordToScreenXY(rwy.ReciprocalEnd.Location, out x2, out y2);
            _DrawPatternIndicator(g, pen, new SKPoint(x1, y1), new SKPoint(x2, y2), rwy.BaseEnd.HasRightTraffic == Bool3.Yes);
            _DrawPatternIndicator(g, pen, new SKPoint(x2, y2), new SKPoint(x1, y1), rwy.ReciprocalEnd.HasRightTraffic == Bool3.Yes);
        }

        private static void _DrawPatternIndicator(Graphics g, iPen pen, SKPoint threshold, SKPoint farEnd, bool rightTraffic)
        {
            float dx = farEnd.X - threshold.X, dy = farEnd.Y - threshold.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 4)
                return;
            // Screen y grows downwards, so (dy, -dx) is the left of the landing direction.
            float nx = dy / len, ny = -dx / len;
            if (rightTraffic)
            {
                nx = -nx;
                ny = -ny;
            }
            float offset = Math.Max(8f, len / 4);
            var points = new[]
            {
                threshold,
                new SKPoint(threshold.X + nx * offset, threshold.Y + ny * offset),
                new SKPoint(threshold.X + dx / 2 + nx * offset, threshold.Y + dy / 2 + ny * offset),
                new SKPoint(threshold.X + dx / 2, threshold.Y + dy / 2),
            };
            g.DrawLines(pen, points);
        }

        private static bool _IsShown(TriState setting, int zoomLevel)
        {
            return setting == TriState.True || (setting == TriState.UseDefault && zoomLevel <= DefaultLabelZoomLevel);
        }

        internal static void _DrawLabel(Graphics g, string text, Point center)
        {
            if (string.IsNullOrEmpty(text))
                return;
            iFont font = iFonts.Tahoma10Bold;
            Size size = font.MeasureText(text);
            var area = new Rectangle(center.X - size.Width / 2 - 2, center.Y, size.Width + 4, size.Height + 2);
            g.FillRectangle(s_labelBackground, area);
            iFont.Drawing.DrawText(text, font, g.Canvas, s_labelColor, area, true, 1f);
        }
    }
}
