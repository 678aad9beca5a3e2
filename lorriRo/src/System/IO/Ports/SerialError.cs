/*
 * Serial error kinds as distinct bit values, so several can combine.
 */
namespace System.IO.Ports {
	public enum SerialError {
		RXOver = 0x1,
		Overrun = 0x2,
		RXParity = 0x4,
		Frame = 0x8,
		TXFull = 0x100
	}
}
