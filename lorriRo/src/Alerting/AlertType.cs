namespace lorriRo.Alerting
{
    /// <summary>
    /// The source of an alert; chooses the settings menu an alert opens.
    /// </summary>
    public enum AlertType
    {
        RestrictedAirspace,
        Obstruction,
        Terrain,
        AirTraffic,
        AirportZone,
        Timer,
        VST,
        Airspeed,
        Adsb,

        /// <summary>
        /// Airspace alerts are raised as RestrictedAirspace; their settings are the airspace
        /// pop-up modes.
        /// </summary>
        AirSpacePopupsMode = RestrictedAirspace,
    }
}
