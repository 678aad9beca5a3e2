namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// The map modes. Callers compare modes by order (for example "at or above Raster" means a
        /// mode that draws raster charts), so the values are grouped: the modes without a chart
        /// map first, then the marker values the comparisons use, then Vector, then the raster
        /// chart modes from Raster up. The override file names modes as text.
        /// </summary>
        public enum ModeType
        {
            InstrumentsPanel = 0,
            NonGeorefPlates = 10,
            Preview = 20,

            // Markers: modes from here up show a georeferenced map.
            Charts = 30,
            Sketch = 31,
            _Clouds = 32,
            Chart = 33,
            ForeFlightSectional = 34,

            Vector = 40,

            // Marker: modes above it draw raster tiles (TileLayer2).
            P1 = 50,

            Raster = 60,
            VFR = 61,
            VFRSectional = 62,
            LowIFR = 63,
            HighIFR = 64,
            Custom = 65,
        }
    }
}
