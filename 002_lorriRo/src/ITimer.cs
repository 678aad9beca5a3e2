using System;

namespace lorriRo
{
	/// <summary>
	/// A timer of the program's own timing loop (see Application.Timer and the platform's master
	/// timer): ticks on the UI thread every Interval milliseconds while Enabled.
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
