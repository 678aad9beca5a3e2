using System;

namespace lorriRo.Controls
{
    /// <summary>
    /// A control that takes its look from a UIStyle set, its own or one found through its style
    /// parent.
    /// </summary>
    internal interface IHasStyle
    {
        String RequestedStyleTag { get; set; }
        UIStyle_Set Style_Set { get; set; }
        UIStyle_Set Resolved_Style_Set { get; set; }
        Int32 ResolvedVersion { get; }
        Boolean EnsureResolved();
        void InvalidateResolved();
    }
}
