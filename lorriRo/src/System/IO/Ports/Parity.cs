/*
 * Serial parity options, from no parity bit to mark and space.
 */
namespace System.IO.Ports
{
	public enum Parity
	{
		None,
		Odd,
		Even,
		Mark,
		Space
	}
}
