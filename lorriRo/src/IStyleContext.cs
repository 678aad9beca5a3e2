using System;
using System.Collections.Generic;

namespace lorriRo
{
    /// <summary>
    /// A container whose UIStyle sets its children inherit. ResolvedVersion goes up each time the
    /// resolved sets are rebuilt, so children can tell that they must resolve again.
    /// </summary>
    public interface IStyleContext
    {
        Dictionary<Type, UIStyle_Set> ClassStyleSets { get; }
        Dictionary<string, UIStyle_Set> NamedStyleSets { get; }
        Dictionary<Type, UIStyle_Set> ResolvedClassStyleSets { get; }
        Dictionary<string, UIStyle_Set> ResolvedNamedStyleSets { get; }
        int ResolvedVersion { get; }

        /// <summary>Rebuilds the resolved sets when needed; true when it did.</summary>
        bool EnsureResolved();
    }
}
