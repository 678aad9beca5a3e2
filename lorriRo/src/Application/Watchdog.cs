using System;
using System.Collections.Generic;
using System.Threading;

#if !CLIENT && !TIMESERVER && !VERIFIER && !EDITOR
#if WORLD_SERVER
namespace lorriRo.Application
#elif !WORKINGCODE
namespace lorriRo.Application
#else
namespace lorriRo.Application
#endif
#else
namespace lorriRo.Application
#endif
{
    public class WatchDog
    {
        public class Entry
        {
            public string Name;
            public Thread Thread;
            public Func<string> MonitorMethod;
            public int IssueCount;
            public string LastIssue; // To print in the logs.
        }
        public static List<Entry> WatchList = new List<Entry>();
        public static Thread _watchdogThread;

        /// <summary>
        /// Start the Watchdog thread.
        /// </summary>
        /// <returns></returns>
        public static void Start()
        {
            _watchdogThread = new Thread(WatchDogLoop);
            _watchdogThread.Name = "Watchdog";
            Utilities.SetCulture(_watchdogThread);
            _watchdogThread.IsBackground = true;
            _watchdogThread.Start();
        }

        /// <summary>
        /// Track a thread and log the issues its monitor method reports.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="thread"></param>
        /// <param name="monitorMethod"></param>
        public static void RegisterThread(string name, Thread thread, Func<string> monitorMethod)
        {
            Entry e = new Entry();
            e.Name = name;
            e.Thread = thread;
            e.MonitorMethod = monitorMethod;
            
            Entry oldEntry = RemoveThread(name);  // Remove any existing
            if (oldEntry != null)
            {
                Log.ErrorLimited("WatchDog.RegisterThread() - found duplicate: {0}", name);
            }
            lock (WatchList)
            {
                WatchList.Add(e);
            }
        }

        /// <summary>
        /// Stop the thread monitor.
        /// </summary>
        /// <param name="name"></param>
        public static Entry RemoveThread(string name)
        {
            try
            {
                lock (WatchList)
                {
                    for (int i = WatchList.Count - 1; i >= 0; i--)
                    {
                        Entry e = WatchList[i];
                        if (e == null)
                        {
                            Log.ErrorLimited("WatchDog.RemoveThread() - Null entry: {0}, {1}", name, i);
                            return null;
                        }
                        if (e.Name == name)
                        {
                            Log.Info("WatchDog.RemoveThread() - success: {0}", name);
                            WatchList.RemoveAt(i);
                            return e;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("WatchDog.RemoveThread() - exception: {0}", e);
            }
            return null;
        }

        /// <summary>
        /// This thread monitors for problems.  Slooooow.
        /// </summary>
        private static void WatchDogLoop()
        {
            Log.Info("WatchDog started...");
            while (true)  // Loop forever
            {
                try
                {
                    for(int loop = 0; loop < 7; loop++) // Sleep this at a mult of 1 secs
                    {
                        if (CurrentState.App.IsShuttingDown)
                            return;
                        Utilities.ThreadSleep(1000);
                    }
                    
                    for (int i = WatchList.Count - 1; i >= 0; i--)
                    {
                        Entry entry = WatchList[i];
                        try
                        {
                            string status = entry.MonitorMethod();
                            if (!string.IsNullOrEmpty(status))
                            {
                                entry.IssueCount++;
                                entry.LastIssue = status;

                                if (entry.IssueCount <= 5 || (entry.IssueCount <= 100 && entry.IssueCount % 10 == 0))
                                {
                                    Log.Warn("WatchDog Issue Detected: {0}, {1}, {2}", entry.Name, entry.IssueCount, entry.LastIssue);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            WatchList.RemoveAt(i); // prevent lots of errors if a thread ends one way or another, remove it from the list
                            if (entry != null)
                                Log.Error("WatchDogLoop() - exception on Entry: {0}, {1}, {2}, {3}", entry.Name, entry.IssueCount, entry.LastIssue, ex);
                            else
                                Log.Error("WatchDogLoop() - null Entry exception on Entry");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorLimited("WatchDogLoop() - exception: {0}", e);
                }
            }
        }
    }
}
