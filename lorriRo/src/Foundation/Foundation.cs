/*
 * Minimal iOS-style stream types that wrap a .NET Stream. Read and Close forward to that stream,
 * while Open, run-loop scheduling and the delegate do nothing.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace Foundation {
	public class NSStreamDelegate {
		public virtual void HandleEvent(NSStream theStream, NSStreamEvent streamEvent) { }
	}

	public class NSNotification {

	}
	public abstract class NSStream {
		public Stream Stream;

		/// <summary>
		/// Always fills from offset 0 and returns the bytes actually read, which can be fewer than
		/// count and is 0 at end of stream.
		/// </summary>
		public int Read(byte[] buffer, int count) {
			return Stream.Read (buffer, 0, count);
		}

		public void Close() {
			Stream.Close ();
		}

		public NSStreamDelegate Delegate { get; set; }

		public void Open() {
		}

		public void RemoveFromRunLoop(NSRunLoop runLoop) { }

		public void ScheduleInRunLoop(NSRunLoop runLoop) { }
	}
	public class NSRunLoop {
		public static NSRunLoop Default;
	};
	public class NSInputStream : NSStream
	{
		public NSInputStream (Stream stream)
		{
			this.Stream = stream;
		}
	}

	public class NSOutputStream : NSStream
	{
		public NSOutputStream (Stream stream)
		{
			this.Stream = stream;
		}
	}
}
