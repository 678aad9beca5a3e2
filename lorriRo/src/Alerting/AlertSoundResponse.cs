namespace lorriRo.Alerting
{
    /// <summary>
    /// The sound an alert asks for, in rising order: Alert.UpdateResponse keeps the loudest.
    /// </summary>
    public enum AlertSoundResponse
    {
        Silent,
        Ding,
        Squawk,
    }
}
