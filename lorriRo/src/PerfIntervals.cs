using System;

namespace lorriRo
{
    /// <summary>Adjust speed intervals value</summary>
    public static class PerfIntervals
    {
        static double s_SpeedFactor;
        static int s_SpeedIndex;
        static double[] s_FactorIndices = { 3.0, 1.5, 0.75, 0.4, 0.25, 0.12, 0.0 };
        const int FactorCount = 7; // how many speed indices there are, for check

        /// <summary>A float value [10...500] ~= [slow...varioed GT36+]. Use CpuSpeed100 * 0.01 = [0.1...5.0]</summary>
        public static float CpuSpeed100;

        public static void ConductSpeedTest()
        {
            // The starting value of 1000 is a ceiling. The result is the slowest of the three
            // runs.
            float spd = 1000; // Never do less than 0.9 sec
            float[] speeds = new float[3];
            int t0 = Environment.TickCount;
            for (int i = 0; i < 3; i++)
            {
                int t1 = Environment.TickCount;
                float f = 1f;
                // This is a fixed floating-point workload of three million multiplies, so the
                // elapsed time tracks CPU speed.
                for (int x = 0; x < 3 * 1000 * 1000; x++)
                    f *= 1.00001f;
                // Adding 0.1 ms keeps the divisor above zero when TickCount does not advance.
                float elapsed = 0.1f + (Environment.TickCount - t1);
                // A run of 900 ms scores about 1.0, a 9 ms run scores about 100, and a 90 ms run
                // scores about 10.
                float speed = (float)Math.Round((900.00006f) / elapsed, 1); // ~900.. and 1000 100% !!! for Note4
                speeds[i] = speed;
                if (speed < spd)
                    spd = speed;
            }
            CpuSpeed100 = spd;
            int ts = Environment.TickCount - t0;
            Log.Info("Device Speed Test Result: {0}, {1} msec ({2}, {3}, {4})", CpuSpeed100, ts, speeds[0], speeds[1], speeds[2]);
        }

        public static int AutoMapRefresh = 60; // 60 .. 250
        // Can suddenly increase to this when "FasterMap"
        public static int MaxFastMapAutoRefresh = 120;
        public static int UI = 20;
        public static int EFIS = 20;
        public static int DrawMapTimer = 3;
        public static int InvokeUI = 0;
        public static int SleepOnPaused = 1;
        public static int SleepAfterMapRender = 1;

        public static void ApplySpeeds()
        {
            // For example, a CpuSpeed100 of 250 gives 2.5, which is clamped to 1.1.
            _SetSpeeds(MathUtil.Clamp(CpuSpeed100 * 0.01, 0.1, 1.1)); // 0..3.0 CpuSpeed says nothing about flight simulator performance
            // so clamped to 1.1. This is what we based our timings originally.
        }

        internal static void _SetSpeeds(double speedFactor) // internal for test
        {
            s_SpeedIndex = 0;
            // With a factor of 1.1 the index stops at 2, because 1.1 is not below 0.75. With 0.1
            // it stops at 6. Higher indices mean a slower device.
            while (s_SpeedIndex < FactorCount && speedFactor < s_FactorIndices[s_SpeedIndex])
                s_SpeedIndex++;
            speedFactor = MathUtil.Clamp(speedFactor, 0.1, 4.0); // Apr-2017: new upper bound of 4.0 for fast cpu with simulator doing a lot
            s_SpeedFactor = speedFactor;
            // The clamp must run before these calls, because _Set divides by a power of
            // s_SpeedFactor.
            AutoMapRefresh = _Set(60);
            UI = _Set(20);
            EFIS = _Set(20);
            // Leave FasterMapAutoRefresh alone, or better MaxFastMapAutoRefresh
            InvokeUI = _Set2(0, 0, 0, 0, 0, 1, 2);
            // Each _Set2 list needs exactly FactorCount entries, ordered from fast to slow.
            SleepOnPaused = _Set2(1, 1, 2, 2, 2, 3, 4);
            SleepAfterMapRender = _Set2(1, 2, 2, 2, 3, 5, 7);
            DrawMapTimer = _Set2(3, 3, 4, 5, 7, 10, 15);
        }

        static int _Set(int baseSpeed, double power = 0.35)
        {
            // The interval is base / factor^0.35. With factor 1.1, 60 becomes 58. With factor 0.1,
            // 60 becomes 134.
            return (int)(baseSpeed / Math.Pow(s_SpeedFactor, power));
        }
        static int _Set2(params int[] vals)
        {
            return vals[s_SpeedIndex];
        }
    }
}
