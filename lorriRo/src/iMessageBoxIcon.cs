namespace lorriRo
{
    /// <summary>
    /// Icon shown beside a message. None shows the text alone.
    /// </summary>
    public enum iMessageBoxIcon
    {
        None = 0,
        Information,
    }
}
