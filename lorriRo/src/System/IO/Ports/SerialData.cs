/*
 * Kinds of serial data events: characters received, or end of file.
 */
namespace System.IO.Ports {
	public enum SerialData {
		Chars = 1,
		Eof = 2
	}
}
