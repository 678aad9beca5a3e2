namespace lorriRo.Forms
{
    /// <summary>
    /// What the airport information form was closed with: the action the user picked there, or
    /// Closed when it was simply closed. _None is the value while the form is still open.
    /// </summary>
    internal enum AirportInfoDisplayResult
    {
        _None,
        Closed,
        ShowOnMap,
        ViewChart,
        DirectTo,
        AddWaypoint,
    }
}
