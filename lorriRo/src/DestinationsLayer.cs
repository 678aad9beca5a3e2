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

                var font = dest.Size.Font;
                string name = dest.Name ?? "";
                Destination overlapped;
                Rectangle rendered;
                if (!CustomLocationsLayer.DrawIconAndLabel(map, g, dest.Location, dest.IconType, font, dest.Color, name, drawn, dest, out overlapped, out rendered))
                {
                    dest.Overlapped = overlapped;
                    continue;
                }

                dest.RenderedName = name;
                dest.RenderedFont = font;
                dest.IsNightMode = CurrentState.IsNightMode;
                dest.IsRenderedLabelDirty = false;
                dest.RenderedRectangle = rendered;
                rendered.Inflate(TapMargin, TapMargin);
                dest.ExpandedRenderedRectangle = rendered;
                labels++;
            }
        }
    }
}
