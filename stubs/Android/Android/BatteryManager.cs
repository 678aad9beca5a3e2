// Stand-in for Android's battery service (Android.OS.BatteryManager): the host has no battery
// to report, so every property answers "not supported" (Integer.MIN_VALUE), as Android does.
namespace Android.OS
{
	public enum BatteryProperty
	{
		Capacity = 4,
	}

	public class BatteryManager : Java.Lang.Object
	{
		public virtual int GetIntProperty(int id) => int.MinValue;

		public virtual bool IsCharging => false;
	}
}
