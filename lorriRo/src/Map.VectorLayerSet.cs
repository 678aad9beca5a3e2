/*
 * A composite vector layer that treats an array of child layers as one. Rendering, DontRender and
 * Enabled changes are passed to every child in array order. The set counts as GL-enabled only when
 * all of its children are.
 */
using lorriRo.MapLayers;

namespace lorriRo
{
    public partial class Map
    {
        #region Handling VectorLayerSet

        #region VectorLayerSet
        public class VectorLayerSet : VectorLayer
        {
            public VectorLayer[] VectorLayers
            {
                get; private set;
            }

            public override bool Enabled
            {
                get => base.Enabled;
                set
                {
                    // The children are set on every call, even when the set's own value does not
                    // change, because the loop runs outside the base class's change check.
                    base.Enabled = value;
                    foreach(var layer in VectorLayers)
                        layer.Enabled = value;
                }
            }

            public VectorLayerSet(VectorLayer.Type layerType, params VectorLayer[] layerSet) : base(layerType)
            {
                VectorLayers = layerSet;

                ///Have to enable gl rendering on ALL layers

                var allLayersEnabled = true;
                // GL is enabled only if every child has it, so a single non-GL child disables it
                // for the whole set. An empty set counts as GL-enabled.
                foreach (var layer in VectorLayers)
                {
                    allLayersEnabled &= layer.IsGLEnabled;
                }
                IsGLEnabled = allLayersEnabled;
            }

            public override void DontRender(Map map)
            {
                base.DontRender(map);
                foreach (var layer in VectorLayers)
                    layer.DontRender(map);
            }

            /// <summary>
            /// Children render one after another in array order, so later layers draw over earlier
            /// ones.
            /// </summary>
            public override void Render(Map map)
            {
                foreach (var layer in VectorLayers)
                {
                    layer.Render(map);
                }
            }

        }
        #endregion

        #endregion
    }
}
