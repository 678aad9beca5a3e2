namespace lorriRo
{
    /// <summary>
    /// An object that can estimate how many bytes it holds in memory, so caches can weigh it.
    /// </summary>
    public interface IHasByteSize
    {
        long GetByteSize();
    }
}
