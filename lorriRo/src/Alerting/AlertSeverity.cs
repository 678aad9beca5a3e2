namespace lorriRo.Alerting
{
    /// <summary>
    /// How serious an alert is, in rising order. The byte values 0 to 4 index the per-severity
    /// tables of the alerts form and the traffic layer, so the order is fixed.
    /// </summary>
    public enum AlertSeverity : byte
    {
        Ignore = 0,
        Inform = 1,
        Warning = 2,
        Critical = 3,
        Deadly = 4,

        /// <summary>No alert at all; sorts with Ignore.</summary>
        None = Ignore,
        /// <summary>Name of the status icon shared by Ignore and Inform.</summary>
        Info = Inform,
        /// <summary>Name of the status icon shared by Critical and Deadly.</summary>
        Urgent = Critical,
    }
}
