namespace lorriRo.Forms
{
    /// <summary>
    /// A form that leaves the vertical profile strip visible below it. The profile control closes
    /// such a form when the strip is hidden.
    /// </summary>
    internal interface IVerticalProfileView : IForm
    {
    }
}
