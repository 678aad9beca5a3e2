namespace lorriRo.Alerting
{
    /// <summary>
    /// The visual response of an alert, in rising order: Alert.UpdateResponse keeps the highest.
    /// Stored by name in the settings.
    /// </summary>
    public enum WarningMode
    {
        Disabled,
        ShowButton,
        PopUp,
    }
}
