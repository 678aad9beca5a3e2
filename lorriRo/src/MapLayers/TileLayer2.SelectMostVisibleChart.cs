using System;
using System.Collections.Generic;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2
    {
        /// <summary>
        /// The chart of the list that shows the most of the last map scope: with useVisibilityRank
        /// a chart with a positive VisibilityRank is chosen by rank first, as FindBestChart does;
        /// otherwise, or when no chart has a rank, the chart covering the largest part of the
        /// scope wins. Null for an empty list or when no chart overlaps the scope.
        /// </summary>
        private ChartInfoM SelectMostVisibleChart(List<ChartInfoM> charts, bool useVisibilityRank)
        {
            if (charts == null)
                return null;

            ChartInfoM bestByRank = null, bestByArea = null;
            float bestRank = 0f;
            long bestArea = 0;
            foreach (var chart in charts)
            {
                if (chart == null || !chart.ImageGeoRectangle.Intersects(_lastMapScope))
                    continue;
                if (useVisibilityRank && chart.VisibilityRank > bestRank)
                {
                    bestRank = chart.VisibilityRank;
                    bestByRank = chart;
                }
                GeoRectangle overlap = GeoRectangle.FindIntersection(chart.ImageGeoRectangle, _lastMapScope);
                long area = (long)overlap.GetHeight().BaseUnits * (long)overlap.GetWidth().BaseUnits;
                if (area > bestArea)
                {
                    bestArea = area;
                    bestByArea = chart;
                }
            }
            return bestByRank ?? bestByArea;
        }
    }
}
