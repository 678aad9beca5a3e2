namespace lorriRo.Forms
{
    /// <summary>
    /// The keyboard form that searches airports, navaids and other objects by name or code. After
    /// ShowDialog it holds what was typed, the request made of it, and the results found.
    /// </summary>
    internal interface IObjectSearchKeyboard : IForm
    {
        string SearchText { get; }
        SearchRequest LastSearchRequest { get; }
        NavDB.GeoSearchable.ResultsList LastSearchResults { get; }
    }
}
