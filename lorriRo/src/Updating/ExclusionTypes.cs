/*
 * Combinable bit flags for content kinds, where the zero value _None means none are set.
 */
using System;

namespace lorriRo.Updating
{
	[Flags]
	public enum ExclusionTypes { _None = 0, Diagrams = 1, Images = 2, Plates = 4 }
}
