namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Raised when following the airplane is switched on or off.
        /// </summary>
        public delegate void AutoCenterChangedEventHandler(bool centered);

        /// <summary>
        /// Raised on a long press (or a tap on a marker) with the map location and, when a marker
        /// was hit, that marker.
        /// </summary>
        public delegate void MapRightClickedEventHandler(Coordinate coord, lorriRo.MapLayers.Marker marker, int x, int y, bool isTapHold);
    }
}
