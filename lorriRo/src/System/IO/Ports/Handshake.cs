/*
 * Serial flow-control modes: none, XON/XOFF, RTS, or both combined.
 */
namespace System.IO.Ports
{
	public enum Handshake
	{
		None,
		XOnXOff,
		RequestToSend,
		RequestToSendXOnXOff,
	}
}
