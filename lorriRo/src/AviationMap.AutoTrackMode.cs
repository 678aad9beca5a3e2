namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// When the map follows the airplane by itself.
        /// </summary>
        public enum AutoTrackMode
        {
            Disabled,
            Enabled,
            EnabledWhenInMotion,
        }
    }
}
