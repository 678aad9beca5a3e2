namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// The map modes. VFR, LowIFR and HighIFR hold the values 60 to 62 (IsVFRorIFR reads them
        /// by number). Callers also compare modes by order ("at or above Raster" means a mode that
        /// draws raster charts), so the values are grouped: the modes without a chart map first,
        /// then the marker values the comparisons use, then Vector, then the raster chart modes
        /// above Raster. Modes are saved and named in the override file as text.
        /// </summary>
        public enum ModeType
        {
            InstrumentsPanel = 0,
            NonGeorefPlates = 10,
            Preview = 20,

            // Markers: modes from here up show a georeferenced map.
            Charts = 50,
            Sketch = 51,
            _Clouds = 52,
            Chart = 53,
            ForeFlightSectional = 54,

            Vector = 55,

            // Marker: modes above it draw raster tiles (TileLayer2).
            P1 = 58,

            Raster = 59,
            VFR = 60,
            LowIFR = 61,
            HighIFR = 62,
            Custom = 63,
            VFRSectional = 64,
        }
    }
}
