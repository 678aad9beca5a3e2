namespace lorriRo.Alerting
{
    /// <summary>
    /// Which default alert thresholds apply. Stored by name in the settings and in the alert
    /// store, and part of the name of the baseline settings file.
    /// </summary>
    public enum BaselineMode
    {
        DefaultValuesUnknown,
        Relaxed,
        Moderate,
        Strict,
    }
}
