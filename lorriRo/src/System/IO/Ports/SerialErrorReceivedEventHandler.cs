/*
 * Delegate signature for handlers of serial error-received events.
 */
namespace System.IO.Ports {
	public delegate void SerialErrorReceivedEventHandler (object sender, SerialErrorReceivedEventArgs e);
}
