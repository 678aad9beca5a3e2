/*
 * Stop bits per serial frame: none, one, two, or one and a half.
 */
namespace System.IO.Ports
{
	public enum StopBits
	{
		None,
		One,
		Two,
		OnePointFive,
	}
}
