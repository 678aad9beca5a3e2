/*
 * Keeps a static, name-keyed table of timing records that fills only while Enabled is set.
 * StartEvent stamps Environment.TickCount and EndEvent turns the elapsed milliseconds into a
 * sample, while SetEventResult accepts a value measured elsewhere; both pass the sample to
 * TimedEventsItem.SetNextValue. EndEvent also drives a one-second window: once application time
 * passes the stored deadline, every record is flagged, so its next sample closes the window and
 * saves that window's max and average as the "last" values. A separate log string collects labeled
 * elapsed times since ResetLogMsg.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
    public class DebugTimer
    {
        #region Public Properties

        /// <summary>
        /// Per-name statistics. SetNextValue builds up the current window's count, sum and max, and
        /// moves them into the "last" fields when it finds IsTimeToResetMaxWindow set.
        /// </summary>
        public class TimedEventsItem
        {
            public string Name;
            public bool WasStarted;
            public int StartTime;
            public int LastValue { get; private set; } = -1;
            public int RenderFrame;
            public bool IsTimeToResetMaxWindow;

            private List<int> _Values = new List<int>();
            /// <summary>
            /// Cycles through 0..NumValues-1 on each sample. Starting at 9 makes the first sample
            /// land on 0, although both creation paths here set it to 0 first.
            /// </summary>
            public int Index = 9;

            private int _entryCount;
            private int _accumulatedSum;

            private int _nextMaxValue = -1;
            private int _lastMaxValue = -1;

            /// <summary>
            /// Stays -1 until a sample has been recorded in either window.
            /// </summary>
            public int MaxValue => Math.Max(_nextMaxValue, _lastMaxValue);

            private int _lastEntryCount;
            private float _lastAverageValue;

            /// <summary>
            /// Blends the current and previous window averages, weighted by their sample counts.
            /// Example: 2 current samples summing 10 (avg 5) and a last window of 8 samples
            /// averaging 10 give weights 0.2 and 0.8, so 0.2*5 + 0.8*10 = 9, returned as 9.0.
            /// Results at or above 9.94 are rounded to whole numbers.
            /// </summary>
            public decimal GetAverageMsec()
            {
                var entryCount = (float)_entryCount;
                var entryCountUsed = _entryCount + _lastEntryCount;

                // Neither window holds any samples.
                if (entryCountUsed == 0)
                {
                    return -10; // indicates invalid value and gets formatted to 4 "-"
                }

                var weightCurrent = entryCount / entryCountUsed;
                var weightLast = 1f - weightCurrent;

                var avgValue = _entryCount > 0
                    ? (float)_accumulatedSum / entryCount
                    : 0f;

                var calcValue = weightCurrent * avgValue + weightLast * _lastAverageValue;

                decimal ret;
                
                if (calcValue >= 9.94f)
                    ret = (decimal)Math.Round(calcValue); // round to no decimal
                else
                    ret = (decimal)Math.Round(calcValue, 1); // round to 1 decimal

                return ret;
            }

            public void SetNextValue(int val)
            {
                LastValue = val;
                Index = (Index + 1) % NumValues;
                _Values.Add(val);

                _entryCount++;
                _accumulatedSum += val;
                if (val > _nextMaxValue)
                {
                    _nextMaxValue = val;
                }

                // The sample just added is counted in the window being closed, so the saved
                // average and max include it.
                if (IsTimeToResetMaxWindow)
                {
                    IsTimeToResetMaxWindow = false;
                    _lastMaxValue = _nextMaxValue;
                    _nextMaxValue = -1;

                    var avgVal = _entryCount > 0
                        ? (float)_accumulatedSum / _entryCount
                        : 0f;
                    _lastAverageValue = avgVal;
                    _lastEntryCount = _entryCount;

                     // From here GetAverageMsec leans fully on _lastEntryCount and
                     // _lastAverageValue until new samples arrive.
                     _entryCount = 0;
                    _accumulatedSum = 0;
                    _Values.Clear();
                }
            }
        }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Entries are added and removed under a lock on this dictionary, while StartEvent,
        /// SetEventResult and EndEvent look entries up without it.
        /// </summary>
        public static Dictionary<string, TimedEventsItem> TimedEvents = new Dictionary<string, TimedEventsItem>();

        static int _startTime;
        public static bool Enabled = false;
        static Time s_TimeToStartNextMaxWindow;
        public const int NumValues = 10;

        static DebugTimer()
        {
            _startTime = Environment.TickCount;
        }

        /// <summary>
        /// Creates the record on first use. A repeated StartEvent before EndEvent just restarts the
        /// time stamp.
        /// </summary>
        public static void StartEvent(string name)
        {
            if (!Enabled)
                return;

            TimedEventsItem item = null;
            if (TimedEvents.ContainsKey(name))
            {
                item = TimedEvents[name];
            }
            else
            {
                item = new TimedEventsItem();
                item.Name = name;
                item.Index = 0;

                lock (TimedEvents)
                {
                    TimedEvents[name] = item;
                }
            }

            item.WasStarted = true;
            item.StartTime = Environment.TickCount;
        }

        /// <summary>
        /// Removing the record discards its statistics; the next StartEvent or SetEventResult
        /// creates a fresh one.
        /// </summary>
        public static void ClearEventResult(string name)
        {
            if (!Enabled)
                return;

            lock(TimedEvents)
            {
                if (TimedEvents.ContainsKey(name))
                {
                    TimedEvents.Remove(name);
                }
            }
        }

        /// <summary>
        /// Takes a duration measured elsewhere. Unlike EndEvent, it needs no prior StartEvent and
        /// does not advance the max window.
        /// </summary>
        public static void SetEventResult(string name, int msec)
        {
            if (!Enabled)
                return;

            TimedEventsItem item;
            if (!TimedEvents.TryGetValue(name, out item))
            {
                item = new TimedEventsItem();
                item.Name = name;
                item.Index = 0;

                lock (TimedEvents)
                {
                    TimedEvents[name] = item;
                }
            }

            item.SetNextValue(msec);
            // keep track of the GIS render frame in which this was recorded
            item.RenderFrame = AviationMap.Instance.RenderGisMapCount;
            item.WasStarted = false;
        }

        static void _OnStartNextMaxWindow()
        {
            lock(TimedEvents)
            {
                foreach(var kvp in TimedEvents)
                {
                    kvp.Value.IsTimeToResetMaxWindow = true;
                }
            }
        }

        public static int EndEvent(string name)
        {
            if (!Enabled)
                return -1;

            // Only EndEvent moves the window deadline, so windows roll over only while some event
            // is being ended.
            if (Time.ApplicationTime > s_TimeToStartNextMaxWindow)
            {
                // Flagging is skipped while the stored deadline's Milliseconds is not above zero.
                if (s_TimeToStartNextMaxWindow.Milliseconds > 0)
                {
                    _OnStartNextMaxWindow();
                }

                s_TimeToStartNextMaxWindow = Time.ApplicationTime + Time.FromMilliseconds(1000);
            }

            TimedEventsItem item;
            if (TimedEvents.TryGetValue(name, out item))
            {
                // Without a matching StartEvent, or once the result has already been taken,
                // nothing is recorded and -1 is returned.
                if (!item.WasStarted)
                {
                    return -1;
                }

                // Unchecked int subtraction keeps the difference right across a TickCount
                // wraparound, for intervals shorter than about 24.8 days.
                int diff = Environment.TickCount - item.StartTime;

                item.SetNextValue(diff);
                // keep track of the GIS render frame in which this was recorded
                item.RenderFrame = AviationMap.Instance.RenderGisMapCount;
                item.WasStarted = false;

                return diff;
            }

            return -1;
        }

        /// <summary>
        /// Milliseconds since the static constructor ran.
        /// </summary>
        public static int GetMills()
        {
            return Environment.TickCount - _startTime;
        }

        public static string LogMsg = null;
        static int s_StartLogMsgTime;

        public static void ResetLogMsg()
        {
            s_StartLogMsgTime = Environment.TickCount;
            LogMsg = "";
        }

        /// <summary>
        /// Example: after ResetLogMsg, appending "load" at 15 ms and then "draw" at 40 ms gives
        /// "load=15, draw=40". Before any ResetLogMsg the start stamp is 0, so the times are raw
        /// TickCount values.
        /// </summary>
        public static void AppendLogMsg(string msgAdd)
        {
            int diff = Environment.TickCount - s_StartLogMsgTime;

            if (string.IsNullOrEmpty(LogMsg))
                LogMsg = msgAdd + "=" + diff.ToString();
            else
                LogMsg = LogMsg + ", " + msgAdd + "=" + diff.ToString();

            // prevent exceeding textbox actual size
            if (LogMsg.Length > 120)
            {
                // Keeps only the last 120 characters, so the oldest entries are cut from the
                // front, possibly in the middle of an entry.
                LogMsg = LogMsg.Substring(LogMsg.Length - 120);
            }
        }
        #endregion Public Methods
    }
}
