/*
 * Delegate signature for handlers of serial data-received events.
 */
namespace System.IO.Ports {
	public delegate void SerialDataReceivedEventHandler (object sender, SerialDataReceivedEventArgs e);
}
