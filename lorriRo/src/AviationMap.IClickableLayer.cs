using lorriRo.Data;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// A map layer whose items can be hit by a tap or a line (airspaces, navaids, METs ...):
        /// the map asks it for the items under an area or near a line.
        /// </summary>
        public interface IClickableLayer
        {
            bool Enabled { get; }
            Map.VectorLayer.Type LayerType { get; }
            bool HasMetaData { get; }
            MetaDataResult.List GetMetaData(GeoRectangle area);
            MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl);
        }
    }
}
