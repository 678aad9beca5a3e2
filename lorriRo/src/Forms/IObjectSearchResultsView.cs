namespace lorriRo.Forms
{
    /// <summary>
    /// The form listing search results around QueryCoordinate. SelectedObject is the result the
    /// user picked, or null when the form closed without a choice.
    /// </summary>
    internal interface IObjectSearchResultsView : IForm
    {
        NavDB.GeoSearchable SelectedObject { get; }
        Coordinate QueryCoordinate { get; }
        bool IncludeAirways { get; }
    }
}
