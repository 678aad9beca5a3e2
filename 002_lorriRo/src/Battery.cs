using System;

namespace lorriRo
{
    /// <summary>
    /// The device battery as the battery instrument shows it, read from Android's battery
    /// service at most every 30 seconds unless forced. A device that does not report a charge
    /// keeps the last known (initially full) level.
    /// </summary>
    public static class Battery
    {
        public static bool Charging { get; private set; }
        public static int PercentRemaining { get; private set; } = 100;

        private static Time s_nextUpdate;

        public static void Update(bool forced)
        {
            if (!forced && Time.ApplicationTime < s_nextUpdate) return;
            s_nextUpdate = Time.ApplicationTime + Time.FromSeconds(30);

            var manager = MainActivity.Instance?.GetSystemService("batterymanager") as Android.OS.BatteryManager;
            if (manager == null) return;

            int capacity = manager.GetIntProperty((int)Android.OS.BatteryProperty.Capacity);
            if (capacity >= 0 && capacity <= 100)
            {
                PercentRemaining = capacity;
            }
            Charging = manager.IsCharging;
        }
    }
}
