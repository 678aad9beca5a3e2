/*
 * Runs a delegate while holding a Monitor on a caller-supplied object, retrying TryEnter with
 * short waits; when that fails it raises Deadlock and, if forced, runs the delegate without the
 * lock. Each call is tracked by a LockRecord in a static map from lock object to per-thread
 * records, all guarded by _lock, with records and their sets pooled for reuse. HasLock,
 * ExecuteChecked and _Execute consult this map so that a thread already holding a record runs
 * directly. Stale records are purged on a schedule gated by TimeOfLastLock. Locker is a separate
 * per-instance read/write gate keyed by reason strings, with expiring holds and a queue of waiting
 * requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace lorriRo
{
        public class Lock
        {
                /// <summary>
                /// This is the default acquisition timeout; with NUMTRIES_SHIFTS at 2, each
                /// TryEnter waits a quarter of it, 75 ms here, and NUMTRIES is 4.
                /// </summary>
                private const int MSEC_TIMEOUT = 300;
                private const int NUMTRIES_SHIFTS = 2;
                private const int NUMTRIES = 1 << NUMTRIES_SHIFTS;

                // This class attempts to prevent deadlocks.  It has a timeout on lock acquisition, and also a secondary
                // timeout on lock lifetime. Also, if 'Execute' can't obtain the lock, it will execute the code anyway.
                // TimeOfLastLock is used to keep locks fresh - locks are not cleaned up in the app if the app is stopped unexpectedly,
                //	this was causing long timeouts, even though the underlying code would complete immediately (if the code was not locked).
                //	Also, in that case, the code frequently should be executed even though the lock failed, as that better serves the user (who can have a timeout issue anyway)
                // This cannot prevent all  deadlocks, as try/finally are used
                // Also, don't lock around file I/O operations which take significant amounts of time -- use a new level of lock.

                public static Time TimeOfLastLock;
                #region // timeouts and threading locks, locks must be sent to UI if do not occur in a timely fashion

                /// <summary>
                /// Raised by Execute on the calling thread with the record of a failed acquisition,
                /// before any forced run.
                /// </summary>
                public static event Action<LockRecord> Deadlock;

                /// <summary>
                /// Defaults to forced, so the delegate runs even if the lock is never obtained.
                /// </summary>
                public static bool Execute (object lockObj, string reason, Action method, int msecTimeout = MSEC_TIMEOUT)
                        => Execute(lockObj, reason, msecTimeout, forced: true, NUMTRIES, method);

                public static bool Execute (object lockObj, string reason, bool forced, Action method)
                        => Execute (lockObj, reason, MSEC_TIMEOUT, forced, NUMTRIES, method);

                public static bool ExecuteChecked (object lockObj, string reason, Action method)
                        => ExecuteChecked (lockObj, reason, MSEC_TIMEOUT, forced: true, NUMTRIES, method);

                public static bool ExecuteChecked (object lockObj, string reason, int msecTimeout, Action method)
                        => ExecuteChecked (lockObj, reason, msecTimeout, forced: true, NUMTRIES, method);

                public static bool ExecuteChecked (object lockObj, string reason, bool forced, Action method)
                        => ExecuteChecked (lockObj, reason, MSEC_TIMEOUT, forced, NUMTRIES, method);

                /// <summary>
                /// When the calling thread already has a record for lockObj, the delegate runs at
                /// once without a try/catch, so its exceptions reach the caller, unlike the Execute
                /// path, which logs them.
                /// </summary>
                public static bool ExecuteChecked(object lockObj, string reason, int msecTimeout, bool forced, int numTries, Action method)
                {
                    if (HasLock (lockObj))
                    {
                        method();
                        return true;
                    }

                    return Execute (lockObj, reason, msecTimeout, forced, numTries, method);
                }

                /// <summary>
                /// True only when the set stored for lockObj has an entry under the calling
                /// thread's index from Log.GetThreadIndex.
                /// </summary>
                public static bool HasLock (object lockObj)
                {
                    // The dictionary lookup is made under _lock, since other threads add and
                    // remove record sets.
                    lock (_lock)
                    if (s_Locks.TryGetValue (lockObj, out Dictionary<int, LockRecord> recList))
                    {
                        lock (_lock)
                        {
                            int threadIndex = Log.GetThreadIndex (Thread.CurrentThread);
                            if (recList?.ContainsKey(threadIndex) == true)
                                return true;
                        }
                    }

                    return false;
                }

                public static bool Execute (object lockObj, string reason, int msecTimeout, Action method)
                    => Execute(lockObj, reason, msecTimeout, forced: true, NUMTRIES, method);

                /// <summary>
                /// Returns true when the delegate ran with the lock, or ran without it in forced
                /// mode without throwing. Returns false when the lock was not obtained and the call
                /// was not forced, when the forced run threw, or when anything else in here threw.
                /// </summary>
                public static bool Execute (object lockObj, string reason, int msecTimeout, bool forced, int numTries, Action method)
                {
                    try
                    {
                        bool locked = _Execute (lockObj, reason, msecTimeout, numTries, method, out LockRecord rec);
                        // Stamped after every attempt, successful or not; _ExpireLocks purges only
                        // while this stamp is under a second old.
                        TimeOfLastLock = Time.ApplicationTime;

                        if (locked == false)
                        {
                            // Subscribers are called before the forced run, so they see the failed
                            // record before the delegate runs unlocked.
                            Deadlock?.Invoke (rec);
                            if (forced)
                            {
                                // we failed to get the lock, so execute without it
                                try
                                {
                                    Log.Error ("Lock.Execute() - Deadlock occurred, executing anyways: {0}, {1}", reason, rec);
                                    method();
                                    locked = true;
                                }
                                catch (Exception ex)
                                {
                                    Log.Warn ("Lock.Execute() - without lock, failed: {0}, {1}", reason, ex);
                                }
                            }
                            else
                                Log.Error ("Lock.Execute() - Deadlock occurred, giving up: {0}, {1}", reason, rec);
                        }

                        return locked;
                    }
                    catch (Exception ex)
                    {
                        Log.Error ("Lock.Execute() - failed with exception: {0}, {1}", reason, ex);
                        return false;
                    }
                }

                /// <summary>
                /// The first purge can run no earlier than 90 seconds after type initialisation;
                /// after that, _ExpireLocks reschedules it.
                /// </summary>
                private static Time _timeToPurgeLocks = Time.ApplicationTime + Time.FromSeconds (90);
                /// <summary>
                /// Guards s_Locks, the recycle queues and the scratch collections used while
                /// purging.
                /// </summary>
                private static object _lock = new object();

                /// <summary>
                /// Scratch buffers are reused on each purge and touched only while _lock is held,
                /// so a purge allocates no new collections.
                /// </summary>
                private static StringBuilder s_ExpiredLockSB = new StringBuilder ();
                private static List<object> s_expiredLockSets = new List<object>();
                private static List<int> s_expiredLocks = new List<int>();

                /// <summary>
                /// Per-thread bookkeeping for one Execute call on one lock object; instances are
                /// pooled in s_RecycledLocks and reinitialised by Init.
                /// </summary>
                public class LockRecord
                {
                        public object LockObject;
                        public string Reason;
                        public int MsecTimeout;
                        public Time TimeAcquired;
                        public int ThreadIndex;
                        public Time ExpirationTime;
                        public bool IsActive;

                        public Thread Thread => Log.GetThreadForIndex (ThreadIndex);

                        /// <summary>
                        /// True for an active record whose acquisition time is still zero.
                        /// </summary>
                        public bool Failed => IsActive && TimeAcquired.Milliseconds == 0;

                        /// <summary>
                        /// The acquisition time is set to now. Expiration is 1000 ms for timeouts
                        /// up to 350 ms and four times the timeout above that, so 300 gives 1000 ms
                        /// and 500 gives 2000 ms.
                        /// </summary>
                        public void OnAcquired (bool gotLock)
                        {
                            TimeAcquired = Time.ApplicationTime;
                            int totalTimeoutMsec = MsecTimeout <= MSEC_TIMEOUT + 50 ? 1000 : MsecTimeout * 4;// we don't really care how long we hold locks, but we do use a timeout on acquiring it
                            ExpirationTime = Time.ApplicationTime + Time.FromMilliseconds(totalTimeoutMsec);                         // acquitted locks are removed by the process holding them, so we short-circuit the timeout
                        }

                        /// <summary>
                        /// Without totalTimeoutMsec, the record expires at twice the acquisition
                        /// timeout counted from now, which is 600 ms for the default of 300.
                        /// </summary>
                        public void Init (int threadIndex, object lockObj, string reason, int msecTimeout, int totalTimeoutMsec = 0)
                        {
                            IsActive = false;
                            TimeAcquired = Time.Zero;
                            if (totalTimeoutMsec <= 0)
                                totalTimeoutMsec = 2 * msecTimeout;

                            ExpirationTime = Time.ApplicationTime + Time.FromMilliseconds(totalTimeoutMsec);
                            LockObject = lockObj;
                            Reason = reason;
                            MsecTimeout = msecTimeout;
                            ThreadIndex = threadIndex;
                        }

                        /// <summary>
                        /// Refreshes application time first so the value is current; before
                        /// OnAcquired, TimeAcquired is zero and the result equals the whole
                        /// application time.
                        /// </summary>
                        public Time GetTimeElapsed ()
                        {
                            Time.UpdateApplicationTime ();
                            return Time.ApplicationTime - TimeAcquired;
                        }

                        public override string ToString ()
                        {
                            string threadName = Thread != null ? Thread.Name : "NULL";
                            return "Lock[" + Reason + ", #" + ThreadIndex + ":" + threadName + ", " + GetTimeElapsed() + "]";
                        }
                }

                /// <summary>
                /// Maps each lock object to its records keyed by thread index; every access happens
                /// under _lock.
                /// </summary>
                private static Dictionary<object, Dictionary<int, LockRecord>> s_Locks = new Dictionary<object, Dictionary<int, LockRecord>>();
                /// <summary>
                /// Pools that _GetOrCreateLockRecord draws from and _RemoveLockRecord and
                /// _RecycleRecList refill.
                /// </summary>
                private static Queue<LockRecord> s_RecycledLocks = new Queue<LockRecord> ();
                private static Queue<Dictionary<int, LockRecord>> s_RecycleLockSets = new Queue<Dictionary<int, LockRecord>>();

                /// <summary>
                /// Called when _timeToPurgeLocks has passed, and from the retry loop just before
                /// its final attempt.
                /// </summary>
                private static void _ExpireLocks (string reason)
                {
                    // The next purge is rescheduled first, so it is at least 120 ms away whichever
                    // branch runs.
                    _timeToPurgeLocks = Time.ApplicationTime + Time.FromMilliseconds(120);

                    // Don't expire locks unless we expect we are running (otherwise they may expire when we were just inactive
                    if ((Time.ApplicationTime - TimeOfLastLock).Milliseconds < 1000)
                    {
                        // Records whose expiration lies before this moment are removed.
                        long msecApp = Time.ApplicationTime.Milliseconds;

                        StringBuilder sb = s_ExpiredLockSB;
                        string expiredText = null;

                        int count = 0;

                        lock (_lock)
                        {
                            sb.Clear();
                            s_expiredLockSets.Clear();
                            s_expiredLocks.Clear();

                            foreach (var kvp in s_Locks)
                            {
                                Dictionary<int, LockRecord> threadLockList = kvp.Value;
                                foreach (var pair in threadLockList)
                                {
                                    LockRecord rec = pair.Value;
                                    if (msecApp > rec.ExpirationTime.Milliseconds)
                                    {
                                        s_expiredLocks.Add(pair.Key);
                                        ++count;

                                        // Text is appended only while the buffer is under 1200
                                        // characters, so the log stays bounded though the last
                                        // entry may run past that; count still includes every
                                        // expired record.
                                        if (sb.Length < 1200)
                                        {
                                            sb.Append(count.ToString("00")); sb.Append(":");
                                            sb.AppendLine(rec.ToString());
                                        }
                                    }
                                }

                                // Removals wait until enumeration of threadLockList ends, because
                                // a dictionary cannot change while it is being enumerated; emptied
                                // sets are removed from s_Locks after the outer loop for the same
                                // reason.
                                if (s_expiredLocks.Count > 0)
                                {
                                    foreach(var n in s_expiredLocks)
                                        threadLockList.Remove (n);
                                    s_expiredLocks.Clear ();
                                }

                                if (threadLockList.Count == 0 && kvp.Key != null)
                                    s_expiredLockSets.Add(kvp.Key);
                            }

                            if (s_expiredLockSets.Count > 0)
                            {
                                foreach (var n in s_expiredLockSets)
                                    if (n != null)
                                        s_Locks.Remove (n);
                                s_expiredLockSets.Clear();
                            }

                            if (count > 0)
                            {
                                expiredText = sb.ToString ();
                                sb.Clear ();
                            }
                        }

                        // Logging happens after _lock is released, using the text copied inside
                        // it.
                        if (count > 0)
                        {
                            Log.Warn ("Expired old locks = {0}: {1}", count, expiredText);
                        }
                    }
                    else
                    {
                        // A gap of a second or more since the last Execute delays the next purge
                        // by 10 s instead of treating the held records as stale.
                        _timeToPurgeLocks = Time.ApplicationTime + Time.FromSeconds(10); // wait more, expire anything
                        Log.WarnLimited("It was a long time between Locks, which often happens if application is locked or being debugged: {0}", reason);
                    }
                }

                /// <summary>
                /// Returns true if the delegate ran with the lock held or the thread already had a
                /// record for lockObj; rec is always set so Execute can report it.
                /// </summary>
                private static bool _Execute (object lockObj, string reason, int msecTimeout, int numTries, Action method, out LockRecord rec)
                {
                    int threadIndex = Log.GetThreadIndex(Thread.CurrentThread);
                    // An existing record for this thread means a nested call: the delegate runs
                    // directly, its exceptions are logged, and the record is left for the call
                    // that created it to remove.
                    if (_GetOrCreateLockRecord(threadIndex, lockObj, reason, msecTimeout, out Dictionary<int, LockRecord> recSet, out rec))
                    {
                        // we are recursing the lock, so the code just executes - no timeout on release since we didn't acquire it now
                        try
                        {
                            method();
                        }
                        catch (Exception ex)
                        {
                            Log.Error ("Lock.Execute() - already had lock, method threw exception: {0}, {1}", reason, ex);
                        }
                        return true; // already had the lock
                    }

                    bool locked = false;
                    bool gotLock = false;
                    // With the defaults this is 4 * 4 = 16 TryEnter attempts of 75 ms each,
                    // roughly 1.2 s plus 1 ms sleeps between attempts.
                    int remainingTries = numTries * NUMTRIES;

                    if (Time.ApplicationTime > _timeToPurgeLocks) // this is used for processes checking in too much too frequently
                        _ExpireLocks (reason);

                    try
                    { // This is a high frequency method, so if we need a break, we break on the next iteration so we end up with different settings
                        // A timeout below 4 ms gives 0 here, which makes each TryEnter a
                        // non-blocking check.
                        int msecEach = msecTimeout >> NUMTRIES_SHIFTS;
                        while (remainingTries > 0 && locked == false)
                        {
                            locked = Monitor.TryEnter(lockObj, msecEach);

                            // Breaking before the decrement keeps the last attempt's result.
                            // Traced with 16 tries: attempts run while remainingTries is 16 down
                            // to 2, then one more at 1, which exits whatever the result.
                            if (remainingTries <= 1 || locked == true)
                                break; // or else we will continue our loop but forget about holding lock...

                            remainingTries--;

                            lock (_lock)
                            foreach (var kvp in s_Locks)
                                if ((object)kvp.Value == lockObj)
                                    Log.Info("Found Match: {0}", kvp.Value);

                            // Reached once, after the attempt at 2, so stale records are purged
                            // just before the final attempt.
                            if (remainingTries == 1) // wait until about to fail to do an expire
                                _ExpireLocks (reason);

                            Utilities.ThreadSleep(1);
                        }

                        if (locked == false)
                            Log.Warn("Lock.Execute() - failed to get lock: {0}, {1}, {2}, {3}", numTries, msecTimeout, reason, rec);

                        // The method runs below only when the lock was obtained; otherwise the
                        // caller decides whether to run it without the lock.
                        rec.OnAcquired (locked);
                        // gotLock keeps the acquisition result even if the delegate later throws,
                        // so a call that obtained the lock still returns true.
                        gotLock = locked;

                        if (locked)
                            method ();
                    }
                    catch (Exception ex)
                    {
                        // Releasing here and clearing locked stops the finally block from exiting
                        // the monitor a second time.
                        if (locked == true)
                        {
                            Monitor.Exit(lockObj);
                            locked = false;
                        }

                        Log.ErrorLimited("Lock.Execute() - exception: {0}, {1}, {2}", reason, rec, ex);
                    }
                    finally
                    {
                        if (locked == true)
                            Monitor.Exit(lockObj);

                        // Runs on both outcomes, returning the record, and possibly its set, to
                        // the pools.
                        _RemoveLockRecord (rec, recSet);
                    }

                    // This returns false when the lock was not obtained, so the deadlock
                    // branch in Execute handles that case.
                    return gotLock;
                }

                /// <summary>
                /// Returns true only if lockObj's set already holds this thread's record. Otherwise
                /// a pooled or new set is stored for lockObj, replacing whatever was there, and a
                /// pooled or new record is initialised and returned with false.
                /// </summary>
                private static bool _GetOrCreateLockRecord (int threadIndex, object lockObj, string reason, int msecTimeout, out Dictionary<int, LockRecord> recSet, out LockRecord rec)
                {
                    lock (_lock)
                    {
                        if (s_Locks.TryGetValue (lockObj, out recSet) && recSet.TryGetValue (threadIndex, out rec))
                            return true;

                        recSet = s_RecycleLockSets.Count > 0 ? s_RecycleLockSets.Dequeue () : new Dictionary<int, LockRecord>();
                        recSet.Clear ();
                        s_Locks[lockObj] = recSet;

                        rec = s_RecycledLocks.Count > 0 ? s_RecycledLocks.Dequeue () : new LockRecord ();
                        rec.Init (threadIndex, lockObj, reason, msecTimeout);

                        return false;
                    }
                }

                /// <summary>
                /// Called while _lock is already held; C# locks are reentrant, so the nested lock
                /// on the same thread does not block.
                /// </summary>
                private static void _RecycleRecList (object lockObj, Dictionary<int, LockRecord> recSet)
                {
                    lock (_lock)
                    {
                        s_Locks.Remove (lockObj);
                        s_RecycleLockSets.Enqueue(recSet);
                    }
                }

                /// <summary>
                /// Removes this thread's entry and pools the record. When the set is left empty,
                /// the object's entry is dropped, the set is pooled, and true is returned.
                /// </summary>
                private static bool _RemoveLockRecord (LockRecord rec, Dictionary<int, LockRecord> recSet)
                {
                    lock (_lock)
                    {
                        recSet.Remove (rec.ThreadIndex);
                        s_RecycledLocks.Enqueue (rec);

                        if (recSet.Count > 0)
                            return false;

                        // we're out of locks for this object, so recycle the recspecific list...

                        _RecycleRecList(rec.LockObject, recSet);
                        return true;
                    }
                }

                #endregion

                #region // Locker - Tracks locking by strings

                // This class can be useful to determine if a thread can operate on a set of data, DURING processes
                //	that are promised to be consistent across threads, but actually are not...
                //	Situations like keyboard processing all coming in at once, or messages from a server.
                // LockRead()/LockWrite() and UnlockRead()/UnlockWrite(), or IsSafeToRead()/IsSafeToWrite() to check whether we can operate

                public class Locker
                {
                        public readonly string Name;

                        public Locker (string name)
                        {
                            Name = name;
                        }

                        private readonly object _requestLock = new object();
                        /// <summary>
                        /// Read and write locks map each reason to the time its hold expires. A
                        /// reason appears at most once per dictionary, so locking it again only
                        /// moves its expiration, and one release removes it.
                        /// </summary>
                        private readonly Dictionary<string, Time> _readLocks = new Dictionary<string, Time>();
                        private readonly Dictionary<string, Time> _writeLocks = new Dictionary<string, Time>();
                        private readonly List<string> _expiredLockNames = new List<string>();

                        /// <summary>
                        /// Requests waiting behind _nextRequest, in arrival order.
                        /// </summary>
                        private ConcurrentQueue<LockRequest> _waitingForLock = new ConcurrentQueue<LockRequest>();

                        [System.Diagnostics.Conditional("DEBUG")]
                        void _AssertLock (string reason)
                        {
                        }

                        // High Frequency methods: use to check if a lock is active -- TRUE IF SHOULD *NOT* perform action
                        bool _IsReadLocked => _HasActiveLocks("Read", this._readLocks);
                        bool _IsWriteLocked => _HasActiveLocks("Write", this._writeLocks);

                        /// <summary>
                        /// Reading is safe when no write lock exists, or when this reason itself
                        /// holds one.
                        /// </summary>
                        public bool IsSafeToRead (string reason) => (false == _IsWriteLocked) || this._writeLocks.ContainsKey(reason);
                        /// <summary>
                        /// Writing needs no read locks held under other reasons, and the read test
                        /// above must also pass.
                        /// </summary>
                        public bool IsSafeToWrite (string reason) => (false == _IsReadLockedByOthers(reason)) && this.IsSafeToRead (reason);
                        /// <summary>
                        /// Example: with read locks {A}, reason A needs a count above 1, so this is
                        /// false; for reason B any entry counts, so this is true.
                        /// </summary>
                        bool _IsReadLockedByOthers (string reason) => _IsReadLocked && ((false == this._readLocks.ContainsKey(reason)) ? (this._readLocks.Count > 0) : (this._readLocks.Count > 1));

                        // Lock/Unlock aren't hot methods, performed one-at-a-time instead of performed repeatedly

                        public void LockRead (string reason, int maxMsec = 3000) => _ObtainLock (reason, maxMsec, this._readLocks, this.IsSafeToRead);
                        public void UnlockRead (string reason) => _ReleaseLock (reason, this._readLocks);
                        /// <summary>
                        /// maxMsec is both how long the hold lasts and, when the caller is queued,
                        /// how long the request may wait before the expiration pass grants it.
                        /// </summary>
                        public void LockWrite (string reason, int maxMsec = 3000) => _ObtainLock (reason, maxMsec, this._writeLocks, this.IsSafeToWrite);
                        public void UnlockWrite (string reason) => _ReleaseLock (reason, this._writeLocks);

                        /// <summary>
                        /// The fast path is taken only when nobody is queued and the lock is safe.
                        /// Otherwise the caller joins the queue and polls every 1 ms, leaving the
                        /// loop only when its request is ready and the lock is safe.
                        /// </summary>
                        void _ObtainLock (string reason, int maxMsec, Dictionary<string, Time> locks, Func<string, bool> isSafe)
                        {
                            LockRequest req = null;
                            lock (this._requestLock)
                            {
                                // if no one is line ahead of us, and the lock is Safe then Lock now
                                if (this._nextRequest == null)
                                {
                                    if (isSafe(reason))
                                    {
                                        this._SetLock(reason, maxMsec, locks);
                                        return;
                                    }
                                }

                                // can't lock now, put us in line, and then we'll loop until our turn and no other locks exist
                                req = this._GetInLine(reason, maxMsec);
                            }

                            while (true)
                            {
                                Utilities.ThreadSleep(1);
                                _CheckExpirations(locks);

                                lock (this._requestLock)
                                {
                                    if (req.IsReady && isSafe(reason))
                                    {
                                        // Sets the hold, recycles the request, and promotes the
                                        // next queued request so that it becomes ready.
                                        this._OnLockObtained(req, locks);
                                        break;
                                    }
                                }
                            }
                        }
                        private void _OnLockObtained (LockRequest req, Dictionary<string, Time> locks)
                        {
                            this._OnLockObtained (req.Reason, req.WaitMsec, locks);
                            this._RecycleRequest (req);
                        }
                        private void _OnLockObtained (string reason, int maxMsec, Dictionary<string, Time> locks)
                        {
                            this._SetLock(reason, maxMsec, locks);
                            // An empty queue yields null, which clears _nextRequest and reopens
                            // the fast path for new callers.
                            _waitingForLock.TryDequeue(out LockRequest nextReq);
                            this._SetNextRequest(nextReq);
                        }
                        private void _SetLock (string reason, int maxMsec, Dictionary<string, Time> locks)
                        {
                            locks[reason] = Time.ApplicationTime + Time.FromMilliseconds(maxMsec);
                        }

                        /// <summary>
                        /// Releasing promotes no one; waiters notice on their next 1 ms poll.
                        /// </summary>
                        void _ReleaseLock (string reason, Dictionary<string, Time> locks)
                        {
                            lock (this._requestLock)
                                locks.Remove (reason);
                        }

                        /// <summary>
                        /// Counts entries whether or not they have expired; entries leave only
                        /// through a release or _CheckExpirations.
                        /// </summary>
                        bool _HasActiveLocks (string lockType, Dictionary<string, Time> locks) => 0 < locks.Count;

                        // Does nothing unless it is time to check expirations, so it is fine and intended to be called frequently
                        bool _CheckExpirations (Dictionary<string, Time> locks)
                        {
                            // One timestamp serves both dictionaries, so a pass runs at most every
                            // 700 ms per Locker, whichever lock type the caller is waiting on.
                            if (Time.ApplicationTime < this._timeToCheckExpirations)
                                return true;
                            this._timeToCheckExpirations = Time.ApplicationTime + Time.FromMilliseconds(700);
                            this._expiredLockNames.Clear();

                            Time time = Time.ApplicationTime;
                            lock (this._requestLock)
                            {
                                // While a writer waits, expired read locks are purged too, since
                                // they would block it; a waiting reader does not purge write
                                // locks.
                                if (locks != this._readLocks)
                                {
                                    foreach (var kvp in this._readLocks)
                                        if (time > kvp.Value)
                                            this._expiredLockNames.Add(kvp.Key);
                                    foreach (string lockName in this._expiredLockNames)
                                    {
                                        Log.CodingError ("Locker.Lock Expired: {0}, {1}", this.Name, lockName);
                                        this._readLocks.Remove(lockName);
                                    }
                                    this._expiredLockNames.Clear();
                                }

                                foreach (var kvp in locks)
                                    if (time > kvp.Value)
                                        this._expiredLockNames.Add(kvp.Key);

                                // Returning here means the head request's wait time is checked
                                // only in a pass that removed an expired lock.
                                if (this._expiredLockNames.Count == 0)
                                    return true;

                                foreach (string lockName in this._expiredLockNames)
                                {
                                    Log.CodingError ("Locker.Lock Expired: {0}, {1}", this.Name, lockName);
                                    locks.Remove(lockName);
                                }

                                // check requests, too...

                                if (this._nextRequest != null)
                                    if (time > this._nextRequest.WaitExpiration)
                                    {
                                        Log.CodingError ("Locker - Timed out Waiting to Get Lock!: {0}", this._nextRequest.Reason);
                                        // A head request past its wait time is granted its lock
                                        // and the queue advances, so it stops holding up later
                                        // requests.
                                        this._OnLockObtained(this._nextRequest.Reason, this._nextRequest.WaitMsec, locks);
                                    }
                            }

                            return locks.Count > 0;
                        }

                        /// <summary>
                        /// Called with _requestLock held. The first request becomes the head and is
                        /// marked ready at once; later requests queue behind it.
                        /// </summary>
                        LockRequest _GetInLine (string reason, int waitExpirationMsec)
                        {
                            LockRequest req;
                            lock (s_RequestPool)
                            {
                                if (false == s_RequestPool.TryDequeue(out req))
                                    req = new LockRequest();
                            }

                            req.Configure(reason, waitExpirationMsec);

                            if (this._nextRequest == null)
                                _SetNextRequest(req);
                            else
                                _waitingForLock.Enqueue(req);

                            return req;
                        }

                        /// <summary>
                        /// IsReady is cleared before pooling so that a reused request never starts
                        /// out ready.
                        /// </summary>
                        void _RecycleRequest (LockRequest req)
                        {
                            req.Reset ();
                            lock (s_RequestPool)
                                s_RequestPool.Enqueue(req);
                        }

                        void _SetNextRequest (LockRequest req)
                        {
                            req?.OnReady ();
                            this._nextRequest = req;
                        }

                        /// <summary>
                        /// Shared across all Locker instances through the static s_RequestPool.
                        /// </summary>
                        class LockRequest
                        {
                                public string Reason;
                                public int WaitMsec;
                                public Time WaitExpiration;
                                public bool IsReady;

                                /// <summary>
                                /// WaitExpiration counts from configuration time; Reset leaves
                                /// IsReady false until _SetNextRequest promotes the request.
                                /// </summary>
                                public void Configure (string reason, int waitExpirationMsec = 2000)
                                {
                                    this.Reason = reason;
                                    this.WaitMsec = waitExpirationMsec;
                                    this.WaitExpiration = Time.ApplicationTime + Time.FromMilliseconds(waitExpirationMsec);
                                    this.Reset ();
                                }

                                public void Reset ()
                                {
                                    this.IsReady = false;
                                }

                                public void OnReady ()
                                {
                                    this.IsReady = true;
                                }
                        }
                        private static ConcurrentQueue<LockRequest> s_RequestPool = new ConcurrentQueue<LockRequest>();

                        private Time _timeToCheckExpirations;
                        /// <summary>
                        /// The head of the line. Only this request is marked ready, and while it is
                        /// set, the fast path in _ObtainLock is closed.
                        /// </summary>
                        private LockRequest _nextRequest;
                }
                #endregion
        }
}
