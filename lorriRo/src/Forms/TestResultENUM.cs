namespace lorriRo.Forms
{
    /// <summary>
    /// Outcome of one connection check shown as a row of the ADS-B devices form.
    /// </summary>
    public enum TestResultENUM
    {
        Nothing,
        Waiting,
        Pass,
        Fail,
    }
}
