namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Names each vector layer of the map. A map mode configures its layers by this type, and
        /// the layer visibility override file names them as text (Enum.Parse), so the names must
        /// stay as they are; the numbers are not stored anywhere.
        /// </summary>
        public enum VectorLayerType
        {
            RasterMap,
            Terrain,
            ElevationHighlights,
            Hydro,
            LandOutline,
            States,
            Interstates,
            Obstructions,
            RealPlan,
            Custom,
            AirportDiagrams,
            AirportImages,
            PlateOverlay,
            Procedures,
            SketchMap,
            SketchPlate,
            SketchPad,
            Warning,
            MOA,
            Alert,
            Restricted,
            Prohibited,
            ClassB,
            ClassC,
            ClassD,
            TFR,
            TFRStadium,
            METs,
            AdsbMETs,
            Weather,
            WindsAloft,
            Clouds,
            Nexrad,
            Radar,
            Airport,
            ExtendedRunway,
            NavaidsFar,
            NavaidsNear,
            FuelPrices,
            Destinations,
            Marker,
            DynamicLabels,
            ActiveFlightHistory,
            SavedFlightHistory,
            RouteAlt,
            Route,
            RouteDirectTo,
            Traffic,
            Airplane,
        }
    }
}
