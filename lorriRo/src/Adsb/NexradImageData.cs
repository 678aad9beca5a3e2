/*
 * Holds one radar image: its conus flag, its blocks, any lightning results and its preparation
 * time. SetPreparationTime keeps the raw hour and minute. It carries out-of-range minutes into
 * hours and out-of-range hours into a day offset on today's UTC date, builds a UTC timestamp, and
 * clamps it.
 */
using System;
using System.Collections.Generic;
using lorriRo;

namespace lorriRo.Adsb
{
    public class NexradImageData
    {
        public bool IsConus { get; private set; }
        public int PreparationHour { get; private set; }
        public int PreparationMinute { get; private set; }

        public DateTime PreparationTime { get; set; }
        public bool WasTimeSet { get; private set; }

        public List<LightningResult> LightningStrikes = new List<LightningResult>(0);

        public Dictionary<uint, NexradBlock> Blocks = new Dictionary<uint, NexradBlock>();

        /// <summary>
        /// Shared by every instance. In playback it forces each result to be at least one minute
        /// after the previous one.
        /// </summary>
        static DateTime _minPrepTimePlayback;
        public void SetPreparationTime(bool isConus, int hour, int minute)
        {
            IsConus = isConus;
            WasTimeSet = true;
            PreparationHour = hour;
            PreparationMinute = minute;

            DateTime utcNow = Time.UtcNow;
            int curHour = utcNow.Hour;
            int curMin = utcNow.Minute;
            int deltaDays = 0;

            // Example: hour 23, minute 65 becomes hour 0, minute 5, one day ahead. That future
            // time is then clamped to now in live mode.
            while(minute < 0)
            {
                minute += 60;
                hour--;
            }

            while(minute >= 60)
            {
                minute -= 60;
                hour++;
            }

            while(hour < 0)
            {
                hour += 24;
                deltaDays--;
            }

            while(hour >= 24)
            {
                hour -= 24;
                deltaDays++;
            }

            if(deltaDays != 0)
            {
                utcNow = utcNow.AddDays(deltaDays);
                Log.Warn("SetPreparationTime, resulted in Day Skew: {0}, {1}, {2}", deltaDays, hour, minute);
            }
            Log.Warn("SetPreparationTime() result: {0}, {1}", hour, minute);
            DateTime dt = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, hour, minute, 0, DateTimeKind.Utc);

            if(AdsbDevice.Playback != null)
            {
                // In playback the frame's own time is replaced by the current time, subject to the
                // increasing-minute floor.
                dt = Time.UtcNow - TimeSpan.FromMinutes(0); //show the nexrad image up to the actual playback time
                if(dt < _minPrepTimePlayback)
                {
                    dt = _minPrepTimePlayback;
                }
                _minPrepTimePlayback = dt + TimeSpan.FromMinutes(1);
            }
            else
            {
                // Live results always fall between five minutes ago and now.
                DateTime minDT = Time.UtcNow - TimeSpan.FromMinutes(5); //more lenient to catch up faster after reconnect
                if(dt < minDT)
                {
                    dt = minDT;
                }
                else if(dt > Time.UtcNow)
                {
                    dt = Time.UtcNow;
                }
            }
            PreparationTime = dt;
        }
    }
}
