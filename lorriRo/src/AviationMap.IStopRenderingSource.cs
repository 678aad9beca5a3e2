namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Something that holds map rendering off while it is active; the map drops it once
        /// StillActive returns false.
        /// </summary>
        public interface IStopRenderingSource
        {
            bool StillActive();
        }
    }
}
