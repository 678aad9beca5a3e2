#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// The map's airport layer: draws the airports in view from the airports database. It keeps
    /// the codes of the airports drawn by the last render (IsAirportVisible), and at the zoom
    /// levels where airport images cover the map it holds the labels back, so the image layer can
    /// draw them on top (DrawDeferredLabels).
    /// </summary>
    public class AirportLayer : AirportDrawingLayer
    {
        #region Static
        /// <summary>
        /// Labels are deferred from this zoom level down to 7 levels below it.
        /// </summary>
        public static int DeferredLabelsZoomLevel = 12;

        public const int MaxAirportsDrawn = 400;

        /// <summary>
        /// The high-resolution airports database (runway ends to the metre); set by InitPaths.
        /// </summary>
        public static string HiRezDBFilePath { get; private set; }

        private static HashSet<string> s_visibleAirports = new HashSet<string>();
        private static HashSet<string> s_drawnThisRender = new HashSet<string>();
        private static readonly List<KeyValuePair<string, Point>> s_deferredLabels = new List<KeyValuePair<string, Point>>();

        /// <summary>
        /// Sets the database paths from the folders in Constants; runs after they are set.
        /// </summary>
        public static void InitPaths()
        {
            HiRezDBFilePath = Constants.NavDBDir + "AirportsHiRez.DB";
        }

        /// <summary>
        /// True when the last render of the layer drew the airport.
        /// </summary>
        public static bool IsAirportVisible(string airportCode)
        {
            lock (s_deferredLabels)
                return airportCode != null && s_visibleAirports.Contains(airportCode);
        }

        public static bool IsAirportVisible(NavDB.StaticString airportCode)
        {
            return IsAirportVisible((string)airportCode);
        }

        /// <summary>
        /// Draws the labels held back by the last render, then forgets them.
        /// </summary>
        public static void DrawDeferredLabels(Map map)
        {
            List<KeyValuePair<string, Point>> labels;
            lock (s_deferredLabels)
            {
                labels = new List<KeyValuePair<string, Point>>(s_deferredLabels);
                s_deferredLabels.Clear();
            }
            var g = map.ImageManager.BaseImageG;
            foreach (var label in labels)
                _DrawLabel(g, label.Key, label.Value);
        }
        #endregion

        private bool _deferLabels;

        public AirportLayer() : base(Map.VectorLayer.Type.Airports)
        {
            IsGLEnabled = true;
        }

        protected override List<Airport.Header> GetAirportsToDraw(Map map)
        {
            int zoomLevel = map.MapInfo.ZoomLevel;
            _deferLabels = zoomLevel <= DeferredLabelsZoomLevel && zoomLevel >= DeferredLabelsZoomLevel - 7 && !map.QuickDrawMode;
            lock (s_deferredLabels)
            {
                s_deferredLabels.Clear();
                s_drawnThisRender.Clear();
            }

            var airports = new List<Airport.Header>();
            if (Airport.DataFile != null)
            {
                foreach (var result in NavDB.Find.AirportsByArea(map.MapInfo.ExtendedGeoMbr, MaxAirportsDrawn, false, false))
                    airports.Add(result.Airport);
            }
            return airports;
        }

        protected override bool OnAirportDrawn(Airport.Header airport, string label, Point labelPoint)
        {
            lock (s_deferredLabels)
            {
                s_drawnThisRender.Add((string)airport.AirportCode);
                if (_deferLabels && label.Length > 0)
                {
                    s_deferredLabels.Add(new KeyValuePair<string, Point>(label, labelPoint));
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The codes drawn by this render replace the visible set in one step, so a reader never
        /// sees a half-filled set.
        /// </summary>
        protected override void OnRenderComplete()
        {
            lock (s_deferredLabels)
            {
                var swap = s_visibleAirports;
                s_visibleAirports = s_drawnThisRender;
                s_drawnThisRender = swap;
            }
        }
    }
}
