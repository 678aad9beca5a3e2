/*
 * Runs a caller-supplied action repeatedly on a dedicated background thread, waiting
 * MillisecondDelay between runs. The thread starts at construction but idles in the Stopped state
 * until Start is called. Stop makes the loop park after its current pass, and Dispose makes the
 * thread exit. State changes go through Lock.Execute on _lock, and the loop also returns as soon
 * as the app reports it is shutting down. MonitorLoop, passed to ThreadHandler, reports the loop
 * as stagnant when a pass overruns its deadline while Started.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace lorriRo.Application
{
  public class ThreadLoop : IDisposable
  {
    private readonly Action _action;
    private readonly Thread _thread;
    private int _loopCount;
    /// <summary>
    /// Deadline for the current pass in application-time milliseconds; it is zero until the first
    /// pass, so MonitorLoop stays silent.
    /// </summary>
    private long _loopLagTime = 0;
    private bool _hasWarnedUserOfNmeaIssues = false;

    public enum ThreadState
    {
      Started,
      Stopping,
      Stopped,
      Aborted,
    }

    public string Name { get; private set; }
    /// <summary>
    /// Stopping is only a request; the loop alone turns it into Stopped, so Stopped means the
    /// thread has parked.
    /// </summary>
    public ThreadState State { get; private set; } // keep all variables needed to sync threads private
    public int MillisecondDelay { get; set; }

    /// <summary>
    /// The factories differ only in thread priority; Normal leaves the thread's default priority
    /// untouched.
    /// </summary>
    public static ThreadLoop CreateHighPriority(string name, Action<ThreadLoop> action)
    {
      return new ThreadLoop(name, action, ThreadPriority.AboveNormal);
    }

    public static ThreadLoop CreateLowPriority(string name, Action<ThreadLoop> action)
    {
      return new ThreadLoop(name, action, ThreadPriority.BelowNormal);
    }

    public static ThreadLoop CreateNormalPriority(string name, Action<ThreadLoop> action)
    {
      return new ThreadLoop(name, action, ThreadPriority.Normal);
    }

    private readonly object _lock = new();

    public ThreadLoop(string name, Action action)
        : this(name, action, ThreadPriority.Normal)
    {
    }

    public ThreadLoop(string name, Action action, ThreadPriority priority)
    {
      Name = name;
      State = ThreadState.Stopped;
      _action = action;
      MillisecondDelay = 20;

      // The thread runs from here on, but the action cannot run until Start sets the state to
      // Started.
      _thread = ThreadHandler.CreateThread(name, Loop, MonitorLoop);
      _thread.IsBackground = true;
      if (priority != ThreadPriority.Normal) _thread.Priority = priority;
      _thread.Start();
    }

    public ThreadLoop(string name, Action<ThreadLoop> action)
      : this(name, action, ThreadPriority.Normal)
    { }

    public ThreadLoop(string name, Action<ThreadLoop> action, ThreadPriority priority)
    {
      Name = name;
      State = ThreadState.Stopped;
      // The lambda passes this instance, so the action can change MillisecondDelay or call Stop or
      // Dispose on its own loop.
      _action = () => action(this);
      _thread = ThreadHandler.CreateThread(name, Loop, MonitorLoop);
      _thread.IsBackground = true;
      if (priority != ThreadPriority.Normal) _thread.Priority = priority;
      _thread.Start();
    }

    #region Startup / Shutdown control

    private string MonitorLoop()
    {
      if (this._loopLagTime > 0 && Time.ApplicationTime.Milliseconds > this._loopLagTime && this.State == ThreadState.Started)
      {
        // Example: a deadline of 10000 checked at 12500 reports 2500 msec.
        return $"ThreadLoop[ {this.Name}] seems stagnant: { Time.ApplicationTime.Milliseconds - this._loopLagTime} msec";
      }
      return null;
    }

    void Loop()
    {
      long loopTick = Time.ApplicationTime.Milliseconds;
      Log.Info("ThreadLoop-Started: {0}", Name);
      AppLogic app = CurrentState.App;
      while (!app.IsShuttingDown)
      {
        try
        {
          // With a 20 ms delay the deadline is 7040 ms after loopTick, or 7240 ms on the first
          // pass.
          _loopLagTime = loopTick + (2 * MillisecondDelay) + 7000;  // allow enough time for initialization
          if (_loopCount == 0) _loopLagTime += 10 * MillisecondDelay;  // give added time for JIT Compile

          _loopCount++;

          // While not Started, the loop polls every 250 ms; Aborted ends the thread and shutdown
          // returns at once.
          while (State != ThreadState.Started)
          {
            if (CurrentState.App.IsShuttingDown) return; // app is shutting down, then this thread must also hurry up to shut down

            Lock.Execute(_lock, "ThreadLoop.Looping", () =>
            {
              if (State == ThreadState.Stopping)
                State = ThreadState.Stopped;
            }, 300);
            if (State == ThreadState.Aborted)
            {
              Log.Info("ThreadLoop.Loop() - Aborted: {0}", Name);
              return;
            }
            Utilities.ThreadSleep(250);
          }

          _action();

          // check for app shutting down while waiting, yet execute the 
          //   _action() every "MillisecondDelay" as set by the client code. 
          int sleepMsec = MillisecondDelay;
          int sleepCount = 1;
          // Halving the sleep and doubling the count keeps each sleep at 1000 ms or less, so
          // shutdown is noticed within about a second. For example, 5000 becomes 8 sleeps of 625
          // ms. Odd values lose their remainder: 3001 becomes 4 sleeps of 750 ms.
          while (sleepMsec > 1000)
          {
            sleepMsec >>= 1;
            sleepCount <<= 1;
          }
          for (int i = sleepCount; i > 0; i--)
          {
            Utilities.ThreadSleep(sleepMsec);
            if (app.IsShuttingDown) return;
          }

          // The next deadline is measured from the time refreshed after the sleep, so time spent
          // sleeping does not count as lag.
          Time.UpdateApplicationTime();
          loopTick = Time.ApplicationTime.Milliseconds;
          if (app.IsShuttingDown) break;
        }
        catch (Exception ex)
        {
          // After an exception is logged, the loop carries on with the next pass.
          Log.ErrorLimited("ThreadLoop.Loop() - exception: {0}, {1}", Name, ex);
        }
      }
    }

    #endregion
    #region Default Implementation of Startup and Shutdown Controls

    public void Start()
    {
      Lock.Execute(_lock, "ThreadLoop.Start", () =>
      {
        Log.Info("ThreadLoop.Started: {0}, {1}", Name, MillisecondDelay);
        State = ThreadState.Started;
      }, 300);
    }

    public void Stop()
    {
      Lock.Execute(_lock, "ThreadLoop.Stop", () =>
      {
        State = ThreadState.Stopping;
      }, 300);
    }

    /// <summary>
    /// Does not wait for the thread, which exits once the current pass and sleep finish and it
    /// reaches the wait loop.
    /// </summary>
    public void Dispose()
    {
      Log.Info("ThreadLoop.Dispose() - called: {0}", Name);
      Lock.Execute(_lock, "ThreadLoop.Dispose", () =>
      {
        Log.Info("ThreadLoop.Dispose() - setting to Aborted: {0}", Name);
        State = ThreadState.Aborted;
      }, 300);
    }

    #endregion
  }
}
