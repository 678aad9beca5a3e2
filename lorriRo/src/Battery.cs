using System;
using System.IO;

namespace lorriRo
{
    /// <summary>
    /// The device battery as the kernel reports it under /sys/class/power_supply: the first
    /// supply of type "Battery" gives its capacity (percent) and status ("Charging", "Full" ...).
    /// The state is read again at most every RefreshInterval unless an update is forced. Without a
    /// battery the device counts as powered and full.
    /// </summary>
    public static class Battery
    {
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
        private const string PowerSupplyFolder = "/sys/class/power_supply";

        private static DateTime s_nextRead = DateTime.MinValue;

        public static bool Charging { get; private set; } = true;
        public static int PercentRemaining { get; private set; } = 100;

        public static void Update(bool force)
        {
            if (!force && DateTime.UtcNow < s_nextRead)
                return;
            s_nextRead = DateTime.UtcNow + RefreshInterval;

            bool charging = true;
            int percent = 100;
            try
            {
                if (Directory.Exists(PowerSupplyFolder))
                {
                    foreach (var supply in Directory.GetDirectories(PowerSupplyFolder))
                    {
                        string typeFile = Path.Combine(supply, "type");
                        string capacityFile = Path.Combine(supply, "capacity");
                        if (!File.Exists(typeFile) || File.ReadAllText(typeFile).Trim() != "Battery" || !File.Exists(capacityFile))
                            continue;
                        percent = Math.Max(0, Math.Min(100, int.Parse(File.ReadAllText(capacityFile).Trim())));
                        string statusFile = Path.Combine(supply, "status");
                        string status = File.Exists(statusFile) ? File.ReadAllText(statusFile).Trim() : "";
                        charging = status == "Charging" || status == "Full";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WarnLimited("Battery.Update() - failed: {0}", ex.Message);
            }
            Charging = charging;
            PercentRemaining = percent;
        }
    }
}
