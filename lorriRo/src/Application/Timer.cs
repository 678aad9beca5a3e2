using System;
using System.Collections.Generic;
using System.Threading;

#if COMMAND_SERVER
namespace lorriRo.Application
#elif WORLD_SERVER
namespace lorriRo.Application
#else
namespace lorriRo.Application
#endif

{
    public class Timer : ITimer, IDisposable
    {
        public string Name { get; private set; }
        private bool _enabled;
        protected Time _nextUpdateTime;
        private int _interval;

        private static List<Timer> s_ActiveTimers = new List<Timer>();
        private static List<Timer> s_NewActiveTimers = new List<Timer>();
        private static List<Timer> s_NewDisabledTimers = new List<Timer>();
        private static object s_Lock = new object();
        private static Time s_NextUpdateTime = Time.MinimumValue;

        /// <summary>
        /// Enable or disable a timer.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }

            set
            {
                if (_enabled == value && s_ActiveTimers.Contains(this) == _enabled)
                {
                    return;
                }

                _enabled = value;

                if (_enabled)
                {
                    Lock.Execute(s_Lock, "Timer.SetEnabled.True", () =>
                    {
                        s_NewActiveTimers.Add(this);

                        s_NextUpdateTime = Time.ApplicationTime;
                    }, 300);
                }
                else
                {
                    Lock.Execute(s_Lock, "Timer.SetEnabled.False", () =>
                    {
                        if (!s_NewDisabledTimers.Contains(this))
                        {
                            s_NewDisabledTimers.Add(this);
                        }
                    }, 300);
                }
            }
        }

        public bool IsFirstTickImmediate { get; private set; }

        /// <summary>
        /// Get or set the timer interval in milliseconds.
        /// </summary>
        public int Interval
        {
            get
            {
                return _interval;
            }

            set
            {
                _interval = value;
            }
        }

        /// <summary>
        /// Event handler.
        /// </summary>
        public event EventHandler Tick;

        /// <summary>
        /// Create a new timer.
        /// </summary>
        /// <param name="name">For debugging</param>
        /// <param name="msecInterval">Interval between ticks.</param>
        /// <param name="tickHandler"></param>
        public Timer(string name, int msecInterval, EventHandler tickHandler)
        {
            Name = name;
            _interval = msecInterval;

            if (tickHandler != null)
            {
                Tick += tickHandler;
            }

            // Default to off, because the client loads a ton of timers at start that we don't need.
            // If we want it on, set Enabled = true through object initialization or in a constructor.
            _enabled = false;
        }

        ~Timer()
        {
            if (_enabled)
            {
                Enabled = false;
            }

            if (Tick != null)
            {
                Tick = null;
            }
        }

        /// <summary>
        /// Garbage cleanup.
        /// </summary>
        public void Dispose()
        {
            if (_enabled)
            {
                Enabled = false;
            }

            if (Tick != null)
            {
                Tick = null;
            }
        }

        public void Change(int timeTilNextTick, int tickInterval)
        {
            _nextUpdateTime.Milliseconds = Time.ApplicationTime.Milliseconds + timeTilNextTick;
            if (tickInterval < 10)
            {
                tickInterval = 10;
            }
            this.Interval = tickInterval;
        }

        public override string ToString()
        {
            return "Timer(" + Name + ")[" + _interval + " => " + Tick + "]";
        }

        #region MasterTimer

        /// <summary>
        /// Create a master timer to handle scheduled calls.
        /// </summary>
        static Timer()
        {
            ITimer masterTimer = Platform.Instance.CreateMasterTimer();
            masterTimer.Interval = 20;
            masterTimer.Tick += masterTimer_Tick;
            masterTimer.Enabled = true;
        }

        public static long MasterTimerTickCount { get; private set; }

        private static void masterTimer_Tick(object sender, EventArgs e)
        {
            MasterTimerTickCount++;

            Time.UpdateApplicationTime();

            // See if any of our timers might be past due. Save CPU cycles by doing
            // it this way instead of checking every timer.
            if (Time.ApplicationTime.Milliseconds < s_NextUpdateTime.Milliseconds)
            {
                return;
            }

            Timer._UpdateTimers();
        }

        /// <summary>
        /// Tick timers.
        /// </summary>
        private static void _UpdateTimers()
        {
            try
            {
                Time timeNow = Time.ApplicationTime;
                Time nextUpdateTime = Time.MaximumValue;

                Lock.Execute(s_Lock, "Timer._UpdateTimers", () =>
                {
                    // Remove the timers as old.
                    foreach (Timer timer in s_NewDisabledTimers)
                    {
                        int index = s_ActiveTimers.IndexOf(timer);
                        if (index >= 0)
                        {
                            s_ActiveTimers.RemoveAt(index);
                        }
                    }
                    s_NewDisabledTimers.Clear();

                    foreach (Timer timer in s_NewActiveTimers)
                    {
                        if (timer._enabled && s_ActiveTimers.IndexOf(timer) < 0)
                        {
                            // New timer, boot it up.
                            s_ActiveTimers.Add(timer);

                            if (timer.IsFirstTickImmediate)
                            {
                                timer._nextUpdateTime = timeNow;
                            }
                            else
                            {
                                timer._nextUpdateTime.Milliseconds = timeNow.Milliseconds + timer._interval;
                            }

                            if (timer._nextUpdateTime.Milliseconds < nextUpdateTime.Milliseconds)
                            {
                                nextUpdateTime.Milliseconds = timer._nextUpdateTime.Milliseconds;
                            }
                        }
                    }
                    s_NewActiveTimers.Clear();
                }, 300);

                for (int index = s_ActiveTimers.Count - 1; index >= 0; index--)
                {
                    Timer timer = s_ActiveTimers[index];

                    // Might be past due.
                    if (timeNow.Milliseconds >= timer._nextUpdateTime.Milliseconds)
                    {
                        // Run the timer.
                        try
                        {
                            timer.Tick?.Invoke(timer, EventArgs.Empty);
                        }
                        catch (Exception exc)
                        {
                            Log.Error("UpdateTimers() - Timer.Tick failed: {0}, {1}", timer, exc);
                        }

                        // Restart the timer. Track the sequence of ticks by shooting for an exact interval between
                        timer._nextUpdateTime.Milliseconds += timer._interval;
                        // If it's too far behind (i.e. the timers themselves are taking too much time), make sure the timer gets completely ticked
                        // at least once per cycle
                        if (timer._nextUpdateTime.Milliseconds <= timeNow.Milliseconds)
                        {
                            timer._nextUpdateTime.Milliseconds = timeNow.Milliseconds;
                        }
                    }

                    if (timer._nextUpdateTime.Milliseconds < nextUpdateTime.Milliseconds)
                    {
                        nextUpdateTime.Milliseconds = timer._nextUpdateTime.Milliseconds;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("UpdateTimers() - failed with exception: {0}", exc);
            }
        }

        #endregion
    }
}
