/*
 * Provides the per-platform base class that schedules work onto a regular tick and wraps native
 * Windows calls for display, input, memory and launching processes. Work enters through three
 * paths: ExecuteOnNextTick adds actions to a pooled ActionQueue that RaiseTick locks, runs and
 * clears; ExecuteDelayedAction stores timed actions that RaiseTick runs once they are due; and
 * QueueStreamingRequest feeds a background thread that is started when first needed. Queued and
 * delayed actions run only when RaiseTick is called, and RaiseTick is protected, so a derived
 * class drives it. MemoryManager and AllocatePermanent carve blocks out of memory reserved through
 * the abstract VirtualAlloc.
 */
using lorriRo.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace lorriRo
{
    /// <summary>
    /// Platform is a base class with methods specific to each of the platforms we support
    /// </summary>
    public abstract class Platform
    {
        /// <summary>
        /// Shared platform object. MemoryManager and AppLauncher call through it, so it has to be
        /// assigned before any of them run.
        /// </summary>
        public static Platform Instance;

        /// <summary>
        /// Raised on a regular basis to allow for -scheduled updates
        /// </summary>
        public event Action Tick;

        /// <summary>
        /// Queues the method at the front of the pending tick queue with reason "&lt;Unknown&gt;".
        /// Of several such calls made before one tick, the latest runs first.
        /// </summary>
        public void ExecuteFirstOnNextTick(Action method)
        {
            ExecuteOnNextTick("<Unknown>", method, true);
        }

        /// <summary>
        /// Appends the method to the back of the pending queue, so actions queued this way run in
        /// the order they were queued.
        /// </summary>
        public void ExecuteOnNextTick(Action method)
        {
            ExecuteOnNextTick("<Unknown>", method, false);
        }

        /// <summary>
        /// Pairs an action with the reason text shown by ToString, which RaiseTick writes into its
        /// error log when the action throws.
        /// </summary>
        private struct QueuedAction
        {
            public string Reason;
            public Action Action;
            public override string ToString()
            {
                return "Action[" + Reason + "]";
            }
        }
        /// <summary>
        /// One batch of tick actions. IsLocked is set while RaiseTick owns the batch, and
        /// ExecuteOnNextTick then sends new actions to another queue from the pool. Index only
        /// labels the queue in ToString.
        /// </summary>
        private class ActionQueue : List<QueuedAction>
        {
            public int Index;
            public bool IsLocked;

            public override string ToString()
            {
                return string.Format("Actions[#" + Index + " = " + Count + "]" +
                    (IsLocked ? "<LOCKED>" : ""));
            }
        }

        /// <summary>
        /// Background worker for streaming requests. It is null until the first request and is
        /// reset to null when the loop ends, so the next request starts a new thread.
        /// </summary>
        private Thread _streamingThread;
        /// <summary>
        /// Pending streaming requests, used as a stack: the worker takes the last entry, so the
        /// newest request runs first. The list itself is the lock object for adds and removals.
        /// </summary>
        private ActionQueue _streamingRequests = new ActionQueue();
        /// <summary>
        /// Once 40 requests are pending, further requests are dropped with a throttled warning
        /// instead of being queued, and the caller gets no sign that the method will not run.
        /// Example: with 40 entries waiting, a 41st call logs its reason and returns.
        /// </summary>
        public void QueueStreamingRequest(string reason, Action method)
        {
            if (_streamingRequests.Count >= 40)
            {
                // this is unexpected.. does this mean our logic is not aligned?
                // this could mean the StreamingRequest are not being processed as quick as possible
                // and the buffer are building up...
                // for now... just make a warning... if we crash we may want to look
                // in this direction for a fix
                Log.WarnLimited("StreamingRequests are building up... not adding more: {0}", reason);
                return;
            }
            var action = new QueuedAction { Action = method, Reason = reason };

            // add before requesting trigger
            lock (_streamingRequests)
            {
                _streamingRequests.Add(action);
            }

            // Starts the worker only when none is running. The request was added first, so the new
            // thread finds it on its first pass.
            if (_streamingThread == null)
            {
                _streamingThread = new Thread(_StreamingThreadLoop);
                _streamingThread.Priority = ThreadPriority.Normal;
                _streamingThread.Name = "StreamPRELOAD";
                _streamingThread.Start();
            }
        }

        /// <summary>
        /// Runs until the application begins shutting down. It takes at most one request per pass
        /// and then sleeps through Utilities.ThreadSleep(70), so a full queue of 40 needs 40 passes
        /// to drain. Requests run on this worker thread, not on the thread that ticks.
        /// </summary>
        void _StreamingThreadLoop()
        {
            try
            {
                while (true)
                {
                    if (CurrentState.App.IsShuttingDown)
                        break;
                    try
                    {
                        if (_streamingRequests.Count > 0)
                        {
                            QueuedAction action;
                            // Removal takes the list lock so an Add from QueueStreamingRequest
                            // cannot interleave with it. The action runs after the lock is
                            // released, so it can queue further requests without blocking.
                            lock (_streamingRequests)
                            {
                                int index = _streamingRequests.Count - 1;
                                action = _streamingRequests[index];
                                _streamingRequests.RemoveAt(index);
                            }

                            action.Action.Invoke();
                        }

                        Utilities.ThreadSleep(70);
                    }
                    catch (Exception ex)
                    {
                        // An error from a single request is logged and the loop goes on to the
                        // next pass. During shutdown such errors are not logged.
                        if (!CurrentState.App.IsShuttingDown)
                        {
                            Log.Error("StreamingThreadLoop() - exception: {0}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!CurrentState.App.IsShuttingDown)
                {
                    Log.Error("StreamingThreadLoop() - exception: {0}", ex);
                }
            }
            finally
            {
                // Clearing the field lets the next QueueStreamingRequest start a fresh worker
                // after this one has exited.
                _streamingThread = null;
            }
        }

        /// <summary>
        /// Guards _currentTick and the _nextTicks pool, which ExecuteOnNextTick and RaiseTick both
        /// change.
        /// </summary>
        private object _lockObject = new object();

        /// <summary>
        /// Pool of reusable action queues. It grows only when every existing queue is locked.
        /// </summary>
        private List<ActionQueue> _nextTicks = new List<ActionQueue>();
        /// <summary>
        /// Queue that receives new actions. RaiseTick locks it, and ExecuteOnNextTick swaps in an
        /// unlocked queue before adding.
        /// </summary>
        private ActionQueue _currentTick;

        /// <summary>
        /// Seeds the pool with one unlocked queue (Index 0), so _currentTick is never null before
        /// the first tick.
        /// </summary>
        public Platform()
        {
            _nextTicks = new List<ActionQueue>(5);
            _currentTick = new ActionQueue();
            _nextTicks.Add(_currentTick);
        }

        /// <summary>
        /// Overload that does not insert at the front. The reason appears in the error log if the
        /// method throws.
        /// </summary>
        public void ExecuteOnNextTick(string reason, Action method)
        {
            ExecuteOnNextTick(reason, method,
                              makeFirst: false);
        }

        /// <summary>
        /// Can be called from any thread. The work runs later, on whichever thread calls RaiseTick.
        /// If a running tick has locked the current queue, the action goes to the next unlocked
        /// queue, so an action queued by a running tick action waits for the following tick.
        /// </summary>
        public void ExecuteOnNextTick(string reason, Action method,
                                      bool makeFirst)
        {
            Lock.Execute(_lockObject, "Platform.ExecuteOnNextTick", () =>
                {
                    // read very important link about lock():
                    //   http://msdn.microsoft.com/en-us/library/system.threading.monitor.aspx
                    // Generally, when an object is locked, no other thread can access the locked code 
                    // unless it is executing it by using the lock statement and attempting to acquire a lock 
                    // for the same object. -> so don't touch the list without taking the lock first

                    // Ensure current 'tick' is useable
                    if (_currentTick.IsLocked)
                    {
                        // _SetNextTick is only called with _lockObject held, both here and in
                        // RaiseTick, because it reads and grows the shared pool.
                        _currentTick = _SetNextTick();
                    }

                    var queuedAction = new QueuedAction
                    {
                        Action = method,
                        Reason = reason
                    };

                    // On an empty queue, Insert(0) and Add give the same result. Example: queue
                    // [A, B]; makeFirst C gives [C, A, B]; makeFirst D then gives [D, C, A, B].
                    if (makeFirst && _currentTick.Count > 0)
                    {   // when next tick is executed.... make this one execute first...
                        _currentTick.Insert(0, queuedAction);
                    }
                    else
                    {
                        _currentTick.Add(queuedAction);
                    }
                }, 300);
        }


        /// <summary>
        /// Returns the first unlocked queue in pool order. It creates and appends a new queue only
        /// if all are locked. Example: pool [q0 locked] gives a new queue with Index 1.
        /// </summary>
        private ActionQueue _SetNextTick()
        {
            ActionQueue nextTick = null;
            foreach (var tick in _nextTicks)
            {
                if (!tick.IsLocked)
                {
                    nextTick = tick;
                    break;
                }
            }

            if (nextTick == null)
            {
                nextTick = new ActionQueue();
                nextTick.Index = _nextTicks.Count;   // for debugging
                _nextTicks.Add(nextTick);
            }        

            return nextTick;
        }

        /// <summary>
        /// *ALL* actions on ticks must be executed from the Main UI thread
        /// </summary>
        private bool _isTicking;
        /// <summary>
        /// Runs one tick in three stages: it raises Tick, runs the delayed actions that are due,
        /// and then runs and clears the queue it locked at the start. Because that queue is locked
        /// first, any action queued during the tick lands in a different queue and waits for the
        /// next call.
        /// </summary>
        protected void RaiseTick()
        {
            // _isTicking blocks re-entry only while the Tick event is being raised. It is cleared
            // before the delayed and queued actions run, so a nested RaiseTick from inside one of
            // them is not blocked.
            if (_isTicking)
                return;

            ActionQueue currentTick = null;
            try
            {
                _isTicking = true;
                Lock.Execute(_lockObject, "Platform.RaiseTick", () =>
                    {
                        // Ensure next-tick is marked as active (new)
                        if (_currentTick?.IsLocked ?? false)
                        {
                            // Swapping here stops a queue that is still locked by a running tick
                            // from being claimed a second time.
                            _currentTick = _SetNextTick();
                        }

                        // Get current-tick (next tick can now be modified...)
                        currentTick = _currentTick;
                        if (currentTick != null)
                        {
                            // block ExecOnTick from touching current tick..
                            currentTick.IsLocked = true;
                        }
                    }, 300);

                if (Tick != null)
                {
                    // all these methods are from ISimulationController on Main UI Thread... so invoke does not need to always invoke all into UI
                    if (CurrentState.IsUIThread)
                    {
                        // ALWAYS INVOKE ON MAIN THREAD!!!  (thread required for controls with deeper hierarchy...)
                        Tick();  // we are already on UI... 
                    }
                    else
                    {
                        // Off the UI thread, the whole event delegate is handed to UI.InvokeFromUI
                        // instead of being called here.
                        UI.InvokeFromUI("Android.RaiseTick()", Tick);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing Tick handler is logged here, and the delayed and queued actions below
                // still run. When Tick is invoked directly, a handler that throws stops the later
                // subscribers for this tick.
                Log.Error("Exception on Tick(): {0}", ex);
            }
            finally
            {
                _isTicking = false;
            }

            // Delayed actions run before this tick's queue. Their failures are logged so that the
            // queued actions still run.
            try
            {
                // currentTick = "pulled" this will prevent new tick actions...from deadlock:
                _ExecutedDelayedActions();
            }
            catch (Exception ex)
            {
                Log.Error("RaiseTick() on 'DelayedActions' - exception: {0}", ex);
            }

            // execute all methods
            try
            {
                // Actions run in list order, each in its own try block so one failure does not
                // skip the rest. The queue stays locked throughout, so ExecuteOnNextTick never
                // appends to it and the loop bound does not change.
                if ((currentTick?.Count ?? 0) > 0)
                {
                    // anything scheduled during tick execution will naturally happen NEXT tick, not this one
                    // because these ticks are now on a different list...

                    for (int i = 0; i < currentTick.Count; i++)
                    {
                        var action = currentTick[i];
                        try
                        {
                            action.Action();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception on Tick Method: {0}, {1}", action, ex);
                        }
                    }
                    // The queue is cleared before it is unlocked, so _SetNextTick hands it out
                    // again empty.
                    currentTick.Clear();
                }

                if (currentTick != null)
                {
                    // Unlocking sits outside the Count check, so a queue that was locked while
                    // empty also goes back into use.
                    currentTick.IsLocked = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception on TickOnce(): {0}", ex);
            }
        }

        /// <summary>
        /// Holds an action and the absolute application time at which it becomes due, fixed when it
        /// is constructed. Example: created at ApplicationTime T with delay D, it is due at T + D.
        /// </summary>
        private class DelayedAction
        {
            public Time ExecutionTime;
            public Action Action;

            public DelayedAction(Time delay, Action method)
            {
                ExecutionTime = Time.ApplicationTime + delay;
                Action = method;
            }

            public override string ToString()
            {
                return "DelayedAction[" + ExecutionTime + ", " + Action + "]";
            }
        }

        /// <summary>
        /// Moves tasks added from other threads out of _newTasks into _tasks, then removes and runs
        /// every task that is due. Passes are throttled to one per 40 ms of application time, so an
        /// action may run somewhat after its due time.
        /// </summary>
        private void _ExecutedDelayedActions()
        {
            if (Time.ApplicationTime < _timeToProcessDelayedActions)
                return;

            // The next pass is scheduled from now, not from the previous schedule. Example: a pass
            // at application time T allows the next pass at T + 40 ms.
            _timeToProcessDelayedActions = Time.ApplicationTime + Time.FromMilliseconds(40L);

            // Only _newTasks is shared with other threads. _tasks is touched only in this method,
            // so it is used without a lock.
            lock (_newTasks)
            {
                _tasks.AddRange(_newTasks);
                _newTasks.Clear();
            }

            // go backwards to avoid indexing new* items
            for (int index = _tasks.Count - 1; index >= 0; index--)
            {
                // Scanning backwards means RemoveAt never shifts an entry that is still to be
                // visited. This check skips an index if the list has shrunk while an action ran,
                // for example through a nested RaiseTick. Tasks due in the same pass run from
                // newest to oldest.
                if (index >= _tasks.Count)
                    continue;

                var task = _tasks[index];
                bool isTimeToExecute = Time.ApplicationTime >= task.ExecutionTime;

                if (isTimeToExecute)
                {
                    // The task is removed before it runs, so a task that throws is not retried on
                    // the next pass.
                    _tasks.RemoveAt(index);
                    try
                    {
                        // An action that schedules another delayed action puts it into _newTasks,
                        // so the new task is not seen until a later pass, even with zero delay.
                        task.Action();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("DelayAction - failed: {0}, {1}", task, ex);
                    }
                }
            }
        }

        private List<DelayedAction> _newTasks = new List<DelayedAction>();       // tasks that have been added from another thread
        private List<DelayedAction> _tasks = new List<DelayedAction>();          // already added tasks
        private Time _timeToProcessDelayedActions;       // time to call OnTickActions

        /// <summary>
        /// Can be called from any thread, since it only touches _newTasks under that list's lock. A
        /// null action is logged and ignored. The action runs inside a later RaiseTick, on that
        /// method's thread, at the first pass at or after its due time.
        /// </summary>
        public void ExecuteDelayedAction(Time delay, Action action)
        {
            if (action == null)
            {
                Log.Error("ExecuteDelayedAction() - null method: {0}", delay);
                return;
            }

            var delayedAction = new DelayedAction(delay, action);
            lock (_newTasks)
            {
                _newTasks.Add(delayedAction);
            }
        }

        public bool InstallSilent(string cabFilePath)
        {
            return true;
        }

        public string[] GetInstalledApps()
        {
            return new string[0];
        }

        public abstract float UserVolume { get; set; }
        public abstract float Volume { get; }

        public abstract void PlaySound(string soundName);
        public abstract void PlayClick();

        public abstract void GetSoftwareUpdate();

        public abstract void Beep();

        /// <summary>
        /// Always executed on the main UI thread
        /// </summary>
        public abstract object Invoke(string reason, Delegate method, bool isInvokeRequired);

        /// <summary>
        /// Handles event loop while waiting for complex operations to complete.
        /// </summary>
        public abstract bool DoEvents(string reason);

        public abstract System.Drawing.Point AbsMousePosition { get; }
        public abstract System.Drawing.Point MousePosition { get; }

        public abstract void RunExternalProcess(string spanProcessFilename, string spawnProcessCommandLineArgs = null);
        public abstract void RestartApplication();
        public abstract void ExitApplication(string spawnProcessFilename = null, string spawnProcessCommandLineArgs = null);

        public abstract bool ValidateMemoryPointer(IntPtr ptr);
        /// <summary>
        /// Callers in MemoryManager pass the MEM_* and PAGE_* constants defined there and treat
        /// IntPtr.Zero as failure.
        /// </summary>
        public abstract IntPtr VirtualAlloc(IntPtr lpAddress, Int32 dwSize, Int32 flAllocationType, Int32 flProtect);
        /// <summary>
        /// DeAllocateMemBlock calls this twice: first to decommit, then with size 0 to release.
        /// </summary>
        public abstract bool VirtualFree(IntPtr lpAddress, Int32 dwSize, Int32 dwFreeType);
        /// <summary>
        /// Used by the block copy methods. The destination comes first and the count is in bytes.
        /// </summary>
        public abstract void MemoryCopy(IntPtr lpvDest, IntPtr lpvSrc, uint cbSize);

        /// <summary>
        /// Takes the Platform-level TIME_ZONE_INFORMATION declared at the end of this class, not
        /// the copy nested in Win32.
        /// </summary>
        public abstract bool SetTimeZoneInformation([In] ref TIME_ZONE_INFORMATION lpTimeZoneInformation);
        public abstract uint GetTimeZoneInformation(out TIME_ZONE_INFORMATION lpTimeZoneInformation);

        public abstract void SetWaitCursor(bool isWaiting);

        public abstract void ExecuteLongAction(string reason, Action action);

        public abstract ITimer CreateMasterTimer();

        /// <summary>
        /// Reads display orientation through ChangeDisplaySettingsEx in test mode, which checks the
        /// settings without applying them, for the default display device (null device name).
        /// </summary>
        public static class DisplayOrientation
        {
            // API constant 
            const Int32 DM_DISPLAYQUERYORIENTATION = 0x01000000;
            const Int32 DM_DISPLAYORIENTATION = 0x00800000;
            const Int32 CDS_TEST = 0x00000002;

            const Int32 CDS_RESET = 0x40000000;

            internal struct DEVMODE
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string dmDeviceName;
                public short dmSpecVersion;
                public short dmDriverVersion;
                public short dmSize;
                public short dmDriverExtra;
                public int dmFields;
                public short dmOrientation;
                public short dmPaperSize;
                public short dmPaperLength;
                public short dmPaperWidth;
                public short dmScale;
                public short dmCopies;
                public short dmDefaultSource;
                public short dmPrintQuality;
                public short dmColor;
                public short dmDuplex;
                public short dmYResolution;
                public short dmTTOption;
                public short dmCollate;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string dmFormName;
                public short dmLogPixels;
                public int dmBitsPerPel;
                public int dmPelsWidth;
                public int dmPelsHeight;
                public int dmDisplayFlags;
                public int dmDisplayFrequency;
                public int dmDisplayOrientation;
            }

            [DllImport("user32.dll")]
            static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE deviceMode, IntPtr hwnd, int flags, IntPtr param);

            public static DisplayOrientationMode GetOrientation()
            {
                int displayOrientation = 0;
                // Any non-zero API result becomes an exception, so callers get either a mode or a
                // throw.
                if (!DisplaySettings(DM_DISPLAYORIENTATION, CDS_TEST, ref displayOrientation))
                {
                    throw new Exception("Unexpected exception");
                }
                return (DisplayOrientationMode)displayOrientation;
            }

            public static void SetOrientation(DisplayOrientationMode displayOrientation)
            {
                Log.WarnLimited("Platform.SetOrientation(): {0}", displayOrientation);
            }

            public static DisplayOrientationMode GetSupportedOrientation()
            {
                int displayOrientation = 0;
                // Uses the query flag instead of the current-orientation flag, so the returned
                // value describes the supported orientations and not the one in use.
                if (!DisplaySettings(DM_DISPLAYQUERYORIENTATION, CDS_TEST, ref displayOrientation))
                {
                    throw new Exception("Unexpected exception");
                }
                return (DisplayOrientationMode)displayOrientation;
            }

            /// <summary>
            /// Sends a DEVMODE whose dmFields selects the value requested, with the ref argument as
            /// the starting orientation. It then copies dmDisplayOrientation back into the ref
            /// argument and returns true only when the API result is 0.
            /// </summary>
            private static bool DisplaySettings(int devModeFields, int cdsFlags, ref int displayOrientation)
            {
                var deviceMode = new DEVMODE();
                // ChangeDisplaySettingsEx reads dmSize to tell which DEVMODE layout it was given,
                // so it is filled in from the marshalled size of this struct.
                deviceMode.dmSize = (short)Marshal.SizeOf(deviceMode);
                deviceMode.dmFields = devModeFields;
                deviceMode.dmDisplayOrientation = displayOrientation;
                var result = ChangeDisplaySettingsEx(null, ref deviceMode,
                                       IntPtr.Zero, cdsFlags, IntPtr.Zero);
                displayOrientation = deviceMode.dmDisplayOrientation;
                return result == 0;
            }
        }

        /// <summary>
        /// Raw user32 imports and structures. SendKeys in this file uses keybd_event from here.
        /// </summary>
        public sealed class Win32
        {
            /// <summary>
            /// A new window procedure.
            /// </summary>
            /// <param name="hwnd">Handle to the window procedure.</param>
            /// <param name="msg">Window message being passed.</param>
            /// <param name="wParam">16 bits of wParam.</param>
            /// <param name="lParam">32 bits of lParam.</param>
            /// <returns>Long value from original window proc.</returns>
            public delegate int WndProc(IntPtr hwnd, uint msg, uint wParam, int lParam);

            [DllImport("user32.dll")]
            public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern void mouse_event(long dwFlags, long dx, long dy, long cButtons, long dwExtraInfo);

            [DllImport("user32.dll")]
            public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

            [DllImport("user32.dll")]
            public static extern int DefWindowProc(IntPtr hwnd, uint msg, uint wParam, int lParam);

            /// <summary>
            /// With GWL_WNDPROC as nIndex, this replaces a window's procedure and returns the
            /// previous one. CallWindowProc can then forward unhandled messages to that previous
            /// procedure.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern IntPtr SetWindowLong(IntPtr hwnd, int nIndex, IntPtr dwNewLong);

            [DllImport("user32.dll")]
            public static extern int CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hwnd, uint msg, uint wParam, int lParam);

            public const int GWL_WNDPROC = -4;

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct TIME_ZONE_INFORMATION
            {
                public int bias;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string standardName;
                public SystemTime standardDate;
                public int standardBias;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string daylightName;
                public SystemTime daylightDate;
                public int daylightBias;
            }

            /// <summary>
            /// Field order follows Win32 SYSTEMTIME. The marshaller relies on this order, so the
            /// fields must not be reordered.
            /// </summary>
            public struct SystemTime
            {
                public short year;
                public short month;
                public short dayOfWeek;
                public short day;
                public short hour;
                public short minute;
                public short second;
                public short milliseconds;
            }
        }

        public class SendKeys
        {
            // '\255 (0xff) is reserved by Windows to act on the window that is currently active.
            public const byte VK_NONAME = 0xfc;

            public const byte VK_ESC = 27;
            public const byte VK_F4 = 115;
            public const byte VK_APP6 = 198;
            public const byte VK_F22 = 133;
            public const byte VK_F16 = 127;
            public const byte VK_OFF = 223;

            /// <summary>
            /// Simulates a press by sending a key-down event and then a key-up event (flag 2) for
            /// the same virtual-key code. Convert.ToByte throws OverflowException if the key's
            /// value falls outside 0 to 255.
            /// </summary>
            public static void Send(iKeys key)
            {
                byte keyOrd = System.Convert.ToByte(key);
                Platform.Win32.keybd_event(keyOrd, 0, 0, 0);   // key down
                Platform.Win32.keybd_event(keyOrd, 0, 2, 0);  // key up
            }
        }

        public class SendMouse
        {
            /// <summary>
            /// Packs wHigh into the upper 16 bits with the low 16 bits of wLow below it. Example:
            /// wLow 10 and wHigh 20 give (20 &lt;&lt; 16) | 10 = 1,310,730. The (short) cast keeps
            /// only the low 16 bits of wHigh, so a negative high word sign-extends.
            /// </summary>
            public static IntPtr MakeLParam(Int32 wLow, Int32 wHigh)
            {
                return (IntPtr)(((short)wHigh << 16) | (wLow & 0xffff));
            }

            public static void DoMouseClick(IntPtr targetHWnd, int x, int y)
            {
            }

            // constants for the mouse_event() API function
            // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/userinput/mouseinput/usingmouseinput.asp

            //From Win32IFC.h
            private const int MOUSEEVENTF_LEFTDOWN = 0x02;
            private const int MOUSEEVENTF_LEFTUP = 0x04;
            private const int MOUSEEVENTF_RIGHTDOWN = 0x08;
            private const int MOUSEEVENTF_RIGHTUP = 0x10;
        }

        public class Memory
        {
            private struct MEMORYSTATUS
            {
                public UInt32 dwLength;
                public UInt32 dwMemoryLoad;
                public UInt32 dwTotalPhys;
                public UInt32 dwAvailPhys;
                public UInt32 dwTotalPageFile;
                public UInt32 dwAvailPageFile;
                public UInt32 dwTotalVirtual;
                public UInt32 dwAvailVirtual;
            }

            public static int SectorHeaderBytes = 0;

            [DllImport("CoreDll.dll")]
            private static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

            [DllImport("CoreDll.dll")]
            private static extern int GetSystemMemoryDivision(ref UInt32 lpdwStorePages,
                ref UInt32 lpdwRamPages,
                ref UInt32 lpdwPageSize);

            private static Time s_TimeForNextGC;
            /// <summary>
            /// Forces a full collection at most once per second of application time. Calls made
            /// inside that window return without collecting.
            /// </summary>
            public static void CollectGarbage()
            {
                if (Time.ApplicationTime >= s_TimeForNextGC)
                {
                    GC.Collect();
                    s_TimeForNextGC = Time.ApplicationTime + Time.FromSeconds(1);
                }
            }

            /// <summary>
            /// Returns a fixed 25,000,000 on iOS and UInt32.MaxValue elsewhere; it does not query
            /// the system.
            /// </summary>
            public static UInt32 AvailableBytes()
            {
                if (Constants.IsIOS)
                {
                    return 25000000;
                }

                return UInt32.MaxValue;
            }
        }

        /// <summary>
        /// Owns one committed read-write region split into blockCount blocks of blockSizeBytes
        /// each, with block n starting at byte n * blockSizeBytes. Example: with 4096-byte blocks,
        /// block 3 starts at offset 12,288.
        /// </summary>
        public class MemoryManager : IDisposable
        {
            // NOTE: the management of these method calls and the pointer returned by
            // the unmanaged code is highly unstable... especcially when it comes to garbage collection
            // and disposal of the managed class...

            /// <summary>
            /// Releases the memory block at the given pointer
            /// </summary>
            /// <returns></returns>
            public static bool DeAllocateMemBlock(IntPtr lp, int numBytes)
            {
                // A zero pointer counts as success with nothing freed, which lets Dispose run
                // twice. Otherwise the region is decommitted first and released only if that
                // worked. The release passes size 0, as VirtualFree requires with MEM_RELEASE.
                bool bSuccess = true;

                if (lp > 0)
                {    //  DeAllocate the memory if previously allocated
                    bSuccess = Platform.Instance.VirtualFree(lp, numBytes, (int)MEM_DECOMMIT);
                    if (bSuccess) // let go
                        bSuccess = Platform.Instance.VirtualFree(lp, 0, (int)MEM_RELEASE);
                }

                return bSuccess;
            }

            #region Memory Constants

            // 
            // Memory Basic Definitions
            // 
            public const int PAGE_SIZE = 0x20000; // 131,072 bytes

            // 
            // Protect Constants 
            // 
            public const int PAGE_NOACCESS = 0x00000001;
            public const int PAGE_READONLY = 0x00000002;
            public const int PAGE_READWRITE = 0x00000004;
            public const int PAGE_WRITECOPY = 0x00000008;
            public const int PAGE_EXECUTE = 0x00000010;
            public const int PAGE_EXECUTE_READ = 0x00000020;
            public const int PAGE_EXECUTE_READWRITE = 0x00000040;
            public const int PAGE_EXECUTE_WRITECOPY = 0x00000080;
            public const int PAGE_GUARD = 0x00000100;
            public const int PAGE_NOCACHE = 0x00000200;
            public const int PAGE_WRITECOMBINE = 0x00000400;

            // 
            // Allocation Constants 
            // 
            public const int MEM_COMMIT = 0x00001000;
            public const int MEM_RESERVE = 0x00002000;
            public const int MEM_DECOMMIT = 0x00004000;
            public const int MEM_RELEASE = 0x00008000;
            public const int MEM_FREE = 0x00010000;
            public const int MEM_PRIVATE = 0x00020000;
            public const int MEM_MAPPED = 0x00040000;
            public const int MEM_RESET = 0x00080000;
            public const int MEM_TOP_DOWN = 0x00100000;

            public const int MEM_WRITE_WATCH = 0x00200000; // Reserve only
            public const int MEM_PHYSICAL = 0x00400000; // Reserve only
            public const int MEM_ROTATE = 0x00800000; // Reserve only
            public const int MEM_LARGE_PAGES = 0x20000000; // Reserve only
            #endregion

            /// <summary>
            /// Counts calls to VirtualAllocAndLockWrap, including those that fail.
            /// </summary>
            public static int AllocationCount = 0;

            /// <summary>
            /// Deallocates the entire memory block
            /// </summary>
            ~MemoryManager()
            {
                // Runs only if Dispose was never called, since Dispose suppresses finalization. It
                // relies on Platform.Instance still being set when the finalizer runs.
                Dispose();
            }

            #region allocation and blocks

            /// <summary>
            /// Start of the current shared block that AllocatePermanent carves from.
            /// s_OffsetLargeBlock is the byte offset of its next free slot.
            /// </summary>
            private static IntPtr s_StartLargeBlock = IntPtr.Zero;
            private static int s_OffsetLargeBlock = 0;
            /// <summary>
            /// Number of shared blocks reserved so far, each MEM_WRITE_WATCH bytes long.
            /// </summary>
            private static int s_LargeBlockCount = 0;

            public static Dictionary<IntPtr, int> _Allocations = new Dictionary<IntPtr, int>();

            /// <summary>
            /// Running total in KB, rounded down for each allocation. NextMemoryInfoLog is the
            /// total above which the next allocation is logged.
            /// </summary>
            public static int KBytesAllocated = 0;
            public static int NextMemoryInfoLog = 2048;

            /// <summary>
            /// Hands out memory that is never returned. Requests of MEM_TOP_DOWN (1,048,576) bytes
            /// or more get their own reservation; smaller ones are carved in sequence from a shared
            /// block of MEM_WRITE_WATCH (2,097,152) bytes. When a request would reach the end of
            /// the current block, a new block is reserved and the rest of the old one is left
            /// unused.
            /// </summary>
            public static IntPtr AllocatePermanent(int dwSize, string reason)
            {
                if (dwSize > 64000 || KBytesAllocated > NextMemoryInfoLog)
                {
                    Log.Info("MemoryAllocation-Permanent: +{0} => {1}KB, '{2}'", dwSize, KBytesAllocated, reason);
                }

                // do normal memory allocation for regular pointer manipulation
                if (dwSize >= MEM_TOP_DOWN)
                {
                    return VirtualAllocAndLockWrap(dwSize, reason);
                }

                // LargeMemoryBlocks
                // force starting memory location alignment to 4bytes to keep natural array start at 4byte boundary.
                int moveOffsetBy = ((s_OffsetLargeBlock + dwSize + 3) >> 2) << 2;
                // Reaching exactly the block size also starts a new block, because the check is
                // >=.
                if (s_StartLargeBlock == IntPtr.Zero || moveOffsetBy >= MEM_WRITE_WATCH)
                {
                    s_StartLargeBlock = VirtualAllocAndLockWrap(MEM_WRITE_WATCH, "AllocNewLargeBlock:" + reason);
                    s_LargeBlockCount++;

                    if (s_StartLargeBlock == IntPtr.Zero)
                    {
                        Log.Error("AllocatePermanent({0}) - Out of Memory!", dwSize);
                        return IntPtr.Zero;
                    }

                    // In a fresh block the allocation starts at offset 0, so only its own rounded
                    // size is kept.
                    moveOffsetBy = ((dwSize + 3) >> 2) << 2;  // reset as size is below MEM_WRITE_WATCH + some offset
                    s_OffsetLargeBlock = 0;
                }

                // The returned address uses the old offset. The rounded end is stored afterwards
                // for the next caller.
                var res = Utilities.AddToIntPtr(s_StartLargeBlock, s_OffsetLargeBlock);

                // next block offset
                s_OffsetLargeBlock = moveOffsetBy;

                return res;
            }

            /// <summary>
            /// Reserves dwSize bytes with no access (MEM_RESERVE with PAGE_NOACCESS). The counters
            /// are updated first, so they include requests that then fail. A zero result is turned
            /// into an exception, which is logged and rethrown to the caller.
            /// </summary>
            public static IntPtr VirtualAllocAndLockWrap(int dwSize, string reason)
            {
                try
                {
                    AllocationCount++;
                    // dwSize >> 10 rounds down to whole KB: 2,097,152 bytes adds 2048, and any
                    // size under 1024 adds 0.
                    KBytesAllocated += dwSize >> 10;

                    if (dwSize > 64000 || KBytesAllocated > NextMemoryInfoLog)
                    {
                        Log.Info("MemoryAllocation: #{0}, +{1}KB => {2}KB, '{3}'", AllocationCount, dwSize >> 10,
                                    KBytesAllocated, reason);
                        // After logging, the threshold moves 2048 KB past the current total, so
                        // the next routine log comes after roughly another 2048 KB.
                        NextMemoryInfoLog = KBytesAllocated + 2048;
                    }

                    var mem = Platform.Instance.VirtualAlloc(IntPtr.Zero, dwSize, MEM_RESERVE, PAGE_NOACCESS);
                    if (mem != IntPtr.Zero)
                    {
                        return mem;
                    }

                    throw new Exception("Out of memory: " + dwSize + " of " + KBytesAllocated + " bytes");
                }
                catch (Exception ex)
                {
                    Log.Error("VirtAllocWrap() - failed: {0}, {1}", dwSize, ex);
                    throw ex;
                }
            }

            #endregion

            /// <summary>
            /// Deallocates the entire memory block
            /// </summary>
            public void Dispose()
            {
                // The size is recomputed from the same fields the constructor used. Zeroing the
                // pointer afterwards makes a second Dispose do nothing in DeAllocateMemBlock.
                DeAllocateMemBlock(_memPointer, (Int32)(_blockSizeBytes * _blockCount));
                _memPointer = IntPtr.Zero;
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Copies from memblock to specified pointer
            /// </summary>
            public void CopyFromBlock(IntPtr destPointer, int blockNumber, int bytes)
            {
                // blockNumber must be in 0 to blockCount - 1, or an exception is thrown. bytes is
                // not checked against the block size, so the caller must keep the copy within the
                // region.
                if (blockNumber >= 0 && blockNumber < _blockCount)
                {
                    IntPtr sourcePointer = Utilities.AddToIntPtr(_memPointer, (int)(blockNumber * _blockSizeBytes));
                    Platform.Instance.MemoryCopy(destPointer, sourcePointer, (UInt32)bytes);
                }
                else
                {
                    throw new Exception("Invalid block number");
                }
            }

            /// <summary>
            /// Copies from specified pointer to memblock
            /// </summary>
            public IntPtr CopyToBlock(IntPtr sourcePointer, int blockNumber, int bytes)
            {
                // Same range rule as CopyFromBlock. It returns the block's address so callers can
                // keep it.
                if (blockNumber >= 0 && blockNumber < _blockCount)
                {
                    var destPointer = Utilities.AddToIntPtr(_memPointer, (Int32)(blockNumber * _blockSizeBytes));
                    Platform.Instance.MemoryCopy(destPointer, sourcePointer, (UInt32)bytes);
                    return destPointer;
                }

                throw new Exception("Invalid block number");
            }

            /// <summary>
            /// Negative numbers return IntPtr.Zero. No upper bound is checked here, unlike in the
            /// copy methods.
            /// </summary>
            public IntPtr GetBlockPointer(int blockNumber)
            {
                if (blockNumber < 0)
                {
                    return IntPtr.Zero;
                }
                return Utilities.AddToIntPtr(_memPointer, (Int32)(blockNumber * _blockSizeBytes));
            }

            /// <summary>
            /// Copies from specified pointer to memblock
            /// </summary>
            public unsafe IntPtr CopyToBlock(Byte[] byteArray, int blockNumber, Int32 bytes)
            {
                // Pins the array with fixed for the whole copy so the garbage collector cannot
                // move it. Taking &byteArray[0] throws for an empty array, even when bytes is 0.
                if (blockNumber >= 0 && blockNumber < _blockCount)
                {
                    var destPointer = Utilities.AddToIntPtr(_memPointer, (Int32)(blockNumber * _blockSizeBytes));
                    fixed (byte* src = &byteArray[0])
                    {
                        Platform.Instance.MemoryCopy(destPointer, (new IntPtr(src)), (UInt32)bytes);
                    }
                    return destPointer;
                }

                throw new Exception("Invalid block number");
            }

            private uint _blockSizeBytes;

            private int _blockCount;

            /// <summary>
            /// IntPtr.Zero if the constructor's reservation failed, and after Dispose.
            /// </summary>
            private IntPtr _memPointer;

            /// <summary>
            /// Reserves the whole region and then commits it read-write at the same address.
            /// Failures, including a failed commit, are logged as critical rather than thrown, so
            /// the object can exist with a zero or uncommitted pointer. Example: 4096-byte blocks
            /// times 10 give a 40,960-byte region.
            /// </summary>
            public MemoryManager(uint blockSizeBytes, int blockCount)
            {
                _blockCount = blockCount;
                _blockSizeBytes = blockSizeBytes;

                // The product is computed as a long and then cast to int, so region sizes must
                // stay within int range.
                var size = (int)(_blockSizeBytes * _blockCount);

                try
                {
                    _memPointer = Platform.Instance.VirtualAlloc(IntPtr.Zero, (Int32)(size), (Int32)MEM_RESERVE, PAGE_NOACCESS);

                    // The commit runs only when the reservation returned a positive address.
                    if (_memPointer.ToInt64() > 0 && Platform.Instance.VirtualAlloc(_memPointer, (Int32)(size), MEM_COMMIT, PAGE_READWRITE) == IntPtr.Zero)
                    {
                        throw new Exception("Unable to commit memory");
                    }
                }
                catch (Exception ex)
                {
                    Log.Critical("MemoryManager.Construct() - failed: {0}, {1}, {2}, {3}, {4}", blockSizeBytes, blockCount, size, _memPointer, ex);
                }
            }
        }

        public class Backlight
        {
            private static int s_CurrentBrightness = 100;

            public static int CurrentBrightness
            {
                set
                {
                    // Values are clamped to the range 20 to 100: setting 150 stores 100, and
                    // setting 5 stores 20.
                    s_CurrentBrightness = MathUtil.Clamp(value, 20, 100);
                }
                get
                {
                    return s_CurrentBrightness;
                }
            }

            /// <summary>
            /// Up and Down change UI.Instance.ScreenBrightness by 10 and do not touch
            /// CurrentBrightness.
            /// </summary>
            public static void Up()
            {
                UI.Instance.ScreenBrightness += 10;
            }

            public static void Down()
            {
                UI.Instance.ScreenBrightness -= 10;
            }

            public static void TurnLCDOn()
            {
            }
        }

        /// <summary>
        /// Runs an external program and collects the key~value pairs it leaves in a side file named
        /// after it. AddResponse and GenerateResponseFile write that same file format from this
        /// side.
        /// </summary>
        public class AppLauncher
        {
            /// <summary>
            /// Lines in key~value form. The list is created on the first AddResponse and never
            /// cleared, so each GenerateResponseFile writes everything added so far.
            /// </summary>
            static List<string> _appResponses;

            /// <summary>
            /// 
            /// </summary>
            /// <param name="appFilename">.exe to start</param>
            /// <param name="arguments">space delimited arguments</param>
            /// <returns></returns>
            public static Dictionary<string, string> LaunchApp(string appFilename, string arguments)
            {
                return LaunchApp(appFilename, arguments, false);
            }

            /// <summary>
            /// Blocks until the process exits, then returns the pairs read from appFilename plus
            /// ".returnInfo". Example: a file holding "Mode~Map" and "Zoom~3" on separate lines
            /// gives {Mode: Map, Zoom: 3}.
            /// </summary>
            public static Dictionary<string, string> LaunchApp(string appFilename, string arguments, bool createNoWindow)
            {
                // write-out a file to support the app launches by giving us the values for a suggested view.
                // as standard...
                //  delete the file after reading it in.....
                string readLaunchFile = appFilename + ".returnInfo";
                var returnInfo = new Dictionary<string, string>();
                // The old result file is deleted first so a stale file from an earlier run is not
                // read.
                Utilities.DeleteFile(readLaunchFile);

                try
                {
                    var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = appFilename,
                        Arguments =  arguments,
                        UseShellExecute = false
                    });
                    bool hasExited = false;
                    do
                    {
                        // WaitForExit(1000) waits up to one second per poll, and DoEvents between
                        // polls keeps the event loop running for the whole time the program runs.
                        hasExited = process.WaitForExit(1000);

                        Platform.Instance.DoEvents("LaunchApp");
                    } while (hasExited == false);
                }
                catch (Exception ex)
                {
                    // A failed start is logged and the result file is still checked, so the call
                    // returns an empty dictionary unless that file exists anyway.
                    Log.Exceptions.Log("MiscUtils:LaunchApp:ProcessStart", ex);
                }

                try
                {
                    if (Utilities.Paths.FileExists(readLaunchFile))
                    {
                        // Splitting on both CR and LF leaves empty strings between lines. These,
                        // and any line without '~', have only one part and are filtered out. Only
                        // the first two parts are used, so "a~b~c" maps a to b.
                        var values = Utilities.ReadTextFile(readLaunchFile).Split("\r\n".ToCharArray())
                            .Select(item => item.Split('~'))
                            .Where(values => values.Length > 1);
                        foreach (var item in values)
                        {
                            // A repeated key throws from Add. The catch below then keeps the pairs
                            // read before it.
                            returnInfo.Add(item[0], item[1]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exceptions.Log("MiscUtils:LaunchApp:Delete returninfo", ex);
                }


                // Deleted again after reading, so the next launch starts without a result file.
                Utilities.DeleteFile(readLaunchFile);

                return returnInfo;
            }

            public static void AddResponse(string key, string value)
            {
                if (_appResponses == null)
                {
                    _appResponses = new List<string>();
                }
                _appResponses.Add(key + "~" + value);
            }

            /// <summary>
            /// Writes one key~value line per AddResponse call, replacing any existing file. If no
            /// responses were added, no file is created.
            /// </summary>
            public static void GenerateResponseFile(string filename)
            {
                if (_appResponses != null)
                {
                    using (StreamWriter newfile = new StreamWriter(filename))
                    {
                        foreach(var item in _appResponses)
                        {
                            newfile.WriteLine(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Platform-level SYSTEMTIME layout used inside the TIME_ZONE_INFORMATION below. Its field
        /// order must match Win32.
        /// </summary>
        public struct SystemTime
        {
            public short year;
            public short month;
            public short dayOfWeek;
            public short day;
            public short hour;
            public short minute;
            public short second;
            public short milliseconds;
        }

        /// <summary>
        /// Structure passed to GetTimeZoneInformation and SetTimeZoneInformation. As in Win32, the
        /// bias fields are in minutes, and the names are fixed 32-character Unicode buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TIME_ZONE_INFORMATION
        {
            public int bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string standardName;
            public SystemTime standardDate;
            public int standardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string daylightName;
            public SystemTime daylightDate;
            public int daylightBias;
        }
    }
}
