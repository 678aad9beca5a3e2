namespace lorriRo
{
    public partial class Waypoint
    {
        public partial class AltitudeChangeCalculations
        {
            /// <summary>
            /// Works out how far ahead of the waypoint the change from InitialAltitude to
            /// TargetAltitude must start, at the aircraft's climb or descent rate and the wind on
            /// the route, and the vertical speed it is flown at.
            /// </summary>
            void _CalculateDistanceRequiredToChangeAltitude()
            {
                VerticalSpeed vertSpd;
                DistanceRequiredToChangeAltitude = CalculateDistanceRequiredToChangeAltitude(WaypointOwner, InitialAltitude, ChangeInAltitude, IsAscent, out vertSpd);
                VertSpeed = vertSpd;
            }
        }
    }
}
