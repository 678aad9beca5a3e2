namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// The map modes. The raster chart modes take the numbers 0 to 3 (the burn-in tester's
        /// default mode list, and VFR as the default value). Callers also compare modes by order
        /// ("at or above Raster" means a mode that draws raster charts), so the other modes and
        /// the marker values the comparisons use sort below them: the modes without a chart map
        /// first, then the markers, then Vector. The override file names modes as text.
        /// </summary>
        public enum ModeType
        {
            InstrumentsPanel = -70,
            NonGeorefPlates = -60,
            Preview = -50,

            // Markers: modes from here up show a georeferenced map.
            Charts = -40,
            Sketch = -39,
            _Clouds = -38,
            Chart = -37,
            ForeFlightSectional = -36,

            Vector = -20,

            // Marker: modes above it draw raster tiles (TileLayer2).
            P1 = -10,

            Raster = -1,
            VFR = 0,
            LowIFR = 1,
            HighIFR = 2,
            Custom = 3,
            VFRSectional = 4,
        }
    }
}
