namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
    /// Filter applied to names while scanning.
    /// </summary>
    public interface IScanFilter
    {
        /// <summary>
        /// Test a name to determine if it matches the filter.
        /// </summary>
        /// <param name="name">The name to test.</param> 
        /// <returns>True if the name matches, false otherwise.</returns>
        bool IsMatch(string name);
	}
}
