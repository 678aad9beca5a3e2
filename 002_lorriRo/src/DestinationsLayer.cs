#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Data;
using lorriRo.Forms;

namespace lorriRo
{
    /// <summary>
    /// Draws the destinations listed by the open destinations form, in its order and at most
    /// Destination.MaxDisplayLoops of them: each one's icon on its location and a label box with
    /// its name. A label that would cover one already drawn is left out and the destination
    /// records which one it overlaps. The boxes drawn are kept on each destination for
    /// Destination.FindDestinationLabelUnderScreenPos.
    /// </summary>
    public class DestinationsLayer : Map.VectorLayer
    {
        /// <summary>
        /// Extra margin around a drawn box that still counts as a tap on it.
        /// </summary>
        public const int TapMargin = 16;

        public DestinationsLayer(Map.VectorLayer.Type type) : base(type)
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
            var form = DestinationsForm.ActiveInstance;
            if (form == null)
                return;
            var g = map.ImageManager.BaseImageG;
            var drawn = new List<KeyValuePair<Rectangle, Destination>>();
            int labels = 0;
            foreach (Destination dest in form.ShownDestinations.ToArray())
            {
                if (dest == null)
                    continue;
                dest.RenderedRectangle = Rectangle.Empty;
                dest.ExpandedRenderedRectangle = Rectangle.Empty;
                dest.Overlapped = null;
                if (labels >= Destination.MaxDisplayLoops || !dest.Location.IsValid || !map.MapInfo.ExtendedGeoMbr.ContainsCoord(dest.Location))
                    continue;

                int x, y;
                map.Projection.CoordToScreenXY(dest.Location, out x, out y);
                var icon = dest.IconType.Icon.Image;
                if (icon != null)
                    icon.Paint(g.Canvas, new Point(x - icon.Width / 2, y - icon.Height / 2), false, 1f);

                var font = dest.Size.Font;
                var color = dest.Color;
                string name = dest.Name ?? "";
                Size textSize = font.MeasureText(name);
                int iconHalf = icon != null ? icon.Width / 2 : 4;
                var box = new Rectangle(x + iconHalf + 2, y - textSize.Height / 2 - 2, textSize.Width + 8, textSize.Height + 4);

                Destination overlapped = null;
                for (int i = 0; i < drawn.Count && overlapped == null; i++)
                {
                    if (drawn[i].Key.IntersectsWith(box))
                        overlapped = drawn[i].Value;
                }
                if (overlapped != null)
                {
                    dest.Overlapped = overlapped;
                    continue;
                }

                g.FillRectangle(color.BackgroundBrush, box);
                g.DrawRectangle(color.OutlinePen, box);
                iFont.Drawing.DrawText(name, font, g.Canvas, color.TextColor, box, true, 1f);

                dest.RenderedName = name;
                dest.RenderedFont = font;
                dest.IsNightMode = CurrentState.IsNightMode;
                dest.IsRenderedLabelDirty = false;
                dest.RenderedRectangle = Rectangle.Union(box, new Rectangle(x - iconHalf, y - iconHalf, iconHalf * 2, iconHalf * 2));
                var expanded = dest.RenderedRectangle;
                expanded.Inflate(TapMargin, TapMargin);
                dest.ExpandedRenderedRectangle = expanded;
                drawn.Add(new KeyValuePair<Rectangle, Destination>(box, dest));
                labels++;
            }
        }
    }
}
