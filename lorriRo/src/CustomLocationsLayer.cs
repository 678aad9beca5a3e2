#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Data;

namespace lorriRo
{
    /// <summary>
    /// Draws the visible custom waypoints: each one's icon on its location and a label box with
    /// its name in its colour and size options. A label that would cover one already drawn is
    /// left out and the waypoint records which one it overlaps. The boxes drawn are kept on each
    /// waypoint (RenderedRectangle, and ExpandedRenderedRectangle for near taps) for hit tests.
    /// </summary>
    public class CustomLocationsLayer : Map.VectorLayer
    {
        /// <summary>
        /// Extra margin around a drawn box that still counts as a tap on it.
        /// </summary>
        public const int TapMargin = 16;

        public CustomLocationsLayer(Map.VectorLayer.Type type) : base(type)
        {
            IsGLEnabled = true;
        }

        public override void Render(Map map)
        {
            if (IsGLEnabled)
                AddRenderTask(Name, null, () => _Render(map));
            else
                _Render(map);
        }

        private void _Render(Map map)
        {
            var g = map.ImageManager.BaseImageG;
            var area = map.MapInfo.ExtendedGeoMbr;
            var drawn = new List<KeyValuePair<Rectangle, CustomLocation>>();
            bool shown = CurrentState.Settings.AreCustomLocationsShown;
            foreach (CustomLocation location in CustomLocation.Controller.Instance.GetAllVisible(true, null))
            {
                if (location == null)
                    continue;
                location.RenderedRectangle = Rectangle.Empty;
                location.ExpandedRenderedRectangle = Rectangle.Empty;
                location.Overlapped = null;
                if (!shown || !location.Location.IsValid || !area.ContainsCoord(location.Location))
                    continue;

                var font = location.Size.Font;
                string name = location.Name ?? "";
                CustomLocation overlapped;
                Rectangle rendered;
                if (!DrawIconAndLabel(map, g, location.Location, location.IconType, font, location.Color, name, drawn, location, out overlapped, out rendered))
                {
                    location.Overlapped = overlapped;
                    continue;
                }

                location.RenderedName = name;
                location.RenderedFont = font;
                location.IsNightMode = CurrentState.IsNightMode;
                location.IsRenderedLabelDirty = false;
                location.RenderedRectangle = rendered;
                rendered.Inflate(TapMargin, TapMargin);
                location.ExpandedRenderedRectangle = rendered;
            }
        }

        /// <summary>
        /// Draws an icon on a location and a label box with the name beside it (custom waypoints
        /// and destinations alike). When the box would cover one in drawn, only the icon is drawn,
        /// overlapped gives that box's item and the result is false; otherwise the box is added to
        /// drawn and rendered is the box and icon together.
        /// </summary>
        internal static bool DrawIconAndLabel<T>(Map map, Graphics g, Coordinate location, CustomLocation.TypeOption iconType, iFont font,
            CustomLocation.Settings.ColorOption color, string name, List<KeyValuePair<Rectangle, T>> drawn, T item, out T overlapped, out Rectangle rendered) where T : class
        {
            int x, y;
            map.Projection.CoordToScreenXY(location, out x, out y);
            var icon = iconType.Icon.Image;
            if (icon != null)
                icon.Paint(g.Canvas, new Point(x - icon.Width / 2, y - icon.Height / 2), false, 1f);

            Size textSize = font.MeasureText(name);
            int iconHalf = icon != null ? icon.Width / 2 : 4;
            var box = new Rectangle(x + iconHalf + 2, y - textSize.Height / 2 - 2, textSize.Width + 8, textSize.Height + 4);

            overlapped = null;
            rendered = Rectangle.Empty;
            for (int i = 0; i < drawn.Count && overlapped == null; i++)
            {
                if (drawn[i].Key.IntersectsWith(box))
                    overlapped = drawn[i].Value;
            }
            if (overlapped != null)
                return false;

            g.FillRectangle(color.BackgroundBrush, box);
            g.DrawRectangle(color.OutlinePen, box);
            iFont.Drawing.DrawText(name, font, g.Canvas, color.TextColor, box, true, 1f);
            rendered = Rectangle.Union(box, new Rectangle(x - iconHalf, y - iconHalf, iconHalf * 2, iconHalf * 2));
            drawn.Add(new KeyValuePair<Rectangle, T>(box, item));
            return true;
        }
    }
}
