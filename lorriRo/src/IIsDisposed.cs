namespace lorriRo
{
    /// <summary>
    /// An object that tells whether it has already been disposed, so holders can drop it instead of using it.
    /// </summary>
    public interface IIsDisposed
    {
        bool IsDisposed { get; }
    }
}
