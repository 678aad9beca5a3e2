using System;

namespace lorriRo
{
	/// <summary>
	/// A timer of the program's own timing loop (see Application.Timer and the platform's master
	/// timer): ticks on the UI thread every Interval milliseconds while Enabled.
	/// (Kept in ITimerInterface.cs: a file named ITimer.cs would be the same file as iTimer.cs,
	/// the instrument timer, to case-insensitive file systems and build item lists.)
	/// </summary>
	public interface ITimer : IDisposable
	{
		/// <summary>Starts or stops the ticks.</summary>
		bool Enabled { get; set; }

		/// <summary>Milliseconds between ticks.</summary>
		int Interval { get; set; }

		event EventHandler Tick;
	}
}
