namespace lorriRo
{
    /// <summary>
    /// A map layer or image whose opacity the opacity form sets, in percent, between MinOpacity
    /// and MaxOpacity. Layers that can also draw with inverted colours say so in CanInvertColors.
    /// </summary>
    public interface IHasOpacity
    {
        /// <summary>Whether the layer is shown now, so changing it has a visible effect.</summary>
        bool IsActive { get; }

        int Opacity { get; }
        int MinOpacity { get; }
        int MaxOpacity { get; }
        void SetOpacity(int opacity);

        bool CanInvertColors { get; }
        bool AreColorsInverted { get; }
        void InvertColors();

        /// <summary>Title the opacity form shows for the layer.</summary>
        string GetCaption();

        /// <summary>Called when the opacity form closes, so the layer can settle the final value.</summary>
        void OnOpacityFormClosed();
    }
}
