using System;

namespace lorriRo
{
	/// <summary>
	/// Lets a class take its own lock object with lockObject.Execute(reason, method, timeout).
	/// </summary>
	public static class LockExtensions
	{
		public static bool Execute(this object lockObj, string reason, Action method, int toleranceMS)
		{
			return Lock.Execute(lockObj, reason, method, toleranceMS);
		}
	}
}
