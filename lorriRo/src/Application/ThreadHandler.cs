using System.Threading;
using System;
using System.Collections.Generic;

namespace lorriRo.Application
{
    public class ThreadHandler
    {
        private string _name;
        private Action _action;
        private Thread _thread;
        private Func<string> _monitorMethod;

        /// <summary>
        /// Add a Thread to watch and take an action when shutting down.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="shutdownMethod"></param>
        public static void AddShutdownThread(Thread t, Action shutdownMethod)
        {
            // Indexer assignment: registering the same thread again replaces its shutdown method
            // rather than throwing.
            OtherThreads[t] = shutdownMethod;
        }

        /// <summary>
        /// Key - Thread, Value - shutdown method.
        /// </summary>
        public static Dictionary<Thread ,Action> OtherThreads = new Dictionary<Thread, Action>();

        /// <summary>
        /// Create a new ThreadHandler and delegate tracking to a handler.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static Thread CreateThread(string name, Action action)
        {
            return CreateThread(name, action, null);
        }

        /// <summary>
        /// Create a new ThreadHandler and delegate tracking to a handler.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="action"></param>
        /// <param name="monitorMethod"></param>
        /// <returns></returns>
        public static Thread CreateThread(string name, Action action, Func<string> monitorMethod)
        {
            ThreadHandler handler = new ThreadHandler(name, action, monitorMethod);
            Thread thread = new Thread(handler.StartThread);
            thread.Name = name;
            // A background thread does not keep the process alive at exit.
            thread.IsBackground = true; // Just in case...
            Utilities.SetCulture(thread);

            // The handler needs its own Thread so the watchdog entry can record it; this is set
            // before the caller can Start the thread, so StartThread always sees it.
            handler._thread = thread;
            return thread;
        }

        /// <summary>
        /// Create the ThreadHandler.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="action"></param>
        /// <param name="monitorMethod"></param>
        public ThreadHandler(string name, Action action, Func<string> monitorMethod)
        {
            _name = name;
            _action = action;
            _monitorMethod = monitorMethod;
        }

        /// <summary>
        /// Attempt to start the thread and delegate.
        /// </summary>
        private void StartThread()
        {
            try
            {
                Log.Info("Thread Starting: {0}", _name);

                if (_monitorMethod != null)
                {
                    // Registration happens on the new thread itself, so a thread that is created
                    // but never started is never watched.
                    WatchDog.RegisterThread(_name, _thread, _monitorMethod);
                }

                // Kick off the first step of this thread.  If there's more work then they will invoke a new thread.
                _action();
            }
            catch (Exception exc)
            {
                // Exceptions from the action stop here and are only logged, so a failing thread
                // ends quietly instead of taking the process down.
                Log.Error("ThreadHandler.StartThread() - uncaught exception: {0}, {1}", _name, exc);
            }
            finally
            {
                // Paired with the registration above; runs even when the action throws, so a
                // finished thread never lingers in the watch list.
                if (_monitorMethod != null)
                {
                    WatchDog.RemoveThread(_name);
                }

                Log.Info("Thread Terminated: {0}", _name);
            }
        }

    }
}
