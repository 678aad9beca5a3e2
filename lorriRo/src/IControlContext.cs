using System.Collections.Generic;

using lorriRo.Controls;

namespace lorriRo
{
    /// <summary>
    /// What a drawn control sees of the surface it lives on (a form, a panel, a keyboard): the
    /// surface redraws the controls, receives their mouse events and tells them whether it is
    /// still shown.
    /// </summary>
    internal interface IControlContext
    {
        /// <summary>Redraws only the given controls.</summary>
        void QuickRefresh(params iControl[] dirtyControls);

        /// <summary>Redraws only the given controls.</summary>
        void QuickRefresh(IEnumerable<iControl> dirtyControls);

        /// <summary>Redraws the whole surface.</summary>
        void RefreshPresentation();

        /// <summary>Set when a control needs the whole surface drawn again after the current pass.</summary>
        bool ReRenderRequested { get; set; }

        void OnControlMouseDown(iControl control, int mouseX, int mouseY);
        void OnControlMouseUp(iControl control, int mouseX, int mouseY);
        void OnControlMouseMoved(iControl control, int mouseX, int mouseY);
        void OnControlClick(iControl control, int mouseX, int mouseY);

        bool IsDisposed { get; }
        bool Visible { get; }

        /// <summary>Controls added to a context with these set take them over.</summary>
        bool IsFontScalingDisabled { get; }
        bool IsTextFittingDisabled { get; }
    }
}
