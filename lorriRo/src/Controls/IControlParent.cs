namespace lorriRo.Controls
{
    /// <summary>
    /// A form, panel or control that holds drawn child controls.
    /// </summary>
    internal interface IControlParent
    {
        /// <summary>Adds the control as a child and returns it, so it can be kept in one statement.</summary>
        T AddControl<T>(T control) where T : iControl;
    }
}
