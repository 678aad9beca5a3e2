namespace lorriRo.Data
{
    /// <summary>
    /// How well a record matches search text. The values are ordered: callers compare them with
    /// &lt; and &gt;=, and anything from <see cref="Exact"/> up counts as an id match.
    /// </summary>
    public enum ResultMatchType
    {
        None = 0,
        Partial = 1,
        Exact = 2,
        /// <summary> An exact match for which the matcher changed its own header; the caller stores the header back. </summary>
        Exact_Altered = 3,
    }
}
