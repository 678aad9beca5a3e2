namespace lorriRo.Sketching
{
    public partial class SketchLayer
    {
        #region IHasOpacity

        // A sketch is drawn at full strength: each stroke carries its own opacity (highlighters
        // draw at half), so the layer itself stays at 100 and has no colours of its own to invert.

        /// <summary>
        /// Shown now: in sketch mode when its mode is the one being sketched, otherwise when
        /// sketches are shown on the map (as Render decides).
        /// </summary>
        bool IHasOpacity.IsActive
        {
            get
            {
                if (AviationMap.Instance != null && AviationMap.Instance.IsSketchMode)
                    return SketchModeManager.Instance.Mode == Mode;

                return !IsSketchPad && CurrentState.Settings.ShowSketchesOnMap;
            }
        }

        int IHasOpacity.Opacity => 100;
        int IHasOpacity.MinOpacity => 100;
        int IHasOpacity.MaxOpacity => 100;

        void IHasOpacity.SetOpacity(int opacity)
        {
        }

        bool IHasOpacity.CanInvertColors => false;
        bool IHasOpacity.AreColorsInverted => false;

        void IHasOpacity.InvertColors()
        {
        }

        string IHasOpacity.GetCaption()
        {
            return CurrentSketch == null ? "Sketch" : "Sketch: " + CurrentSketch.Name;
        }

        void IHasOpacity.OnOpacityFormClosed()
        {
        }

        #endregion
    }
}
