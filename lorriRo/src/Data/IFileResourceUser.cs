namespace lorriRo.Data
{
    /// <summary>
    /// Something that reads a <see cref="FileResource"/>: it lets go of the file while the file is
    /// replaced and opens it again afterwards.
    /// </summary>
    public interface IFileResourceUser
    {
        bool IsEnabled { get; }

        void Enable();

        void Disable();

        void OnResourceUpdated();
    }
}
