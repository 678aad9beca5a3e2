using System.Collections.Generic;

namespace lorriRo.Data
{
    /// <summary>
    /// A set of values (warned chart names, black-listed port names) checked with Contains.
    /// </summary>
    public class iHashSet<T> : HashSet<T>
    {
    }
}
