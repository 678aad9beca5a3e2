using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using lorriRo.Licensing;


namespace lorriRo.Licensing
{
    internal class AppStore
    {
        //  AppStore handles all communications with devices in-app license purchases
        //  by wrapping each underlying device store interface.  The methods and classes
        //  here remain unchanged regardless of the device.

        private static AppStore s_Instance = null;


        /// <summary>
        /// Reflects that execution Blocking is in place.  
        /// </summary>
        public static bool IsPurchaseInProgress = false;


        private Time _earliestTimeToTryLoadStore;
        private int _retriesLeftToLoadStore = 2;
        
        private bool _isUpdatingUnconsumedPurchases;
        private static bool s_IsExecutingTask = false;
       
        public const int AGE_OFFSET = 0;


        //  accessor method for singleton instance
        public static AppStore Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new AppStore();
                }

                // Every access to Instance retries preparation when the store is not ready; within
                // the cool-down window this does nothing and the caller still gets an unready
                // instance.
                if (!s_Instance.IsReadyForUse)
                {
                    s_Instance._PrepareForUse();
                }

                return s_Instance;
            }
        }


        public InAppPurchaseManager IabWrapper { get; private set; }


        public bool IsReadyForUse { get; private set; }
        

        public void Dispose()
        {
            IsReadyForUse = false;
            
            if (IabWrapper != null)
            {
                IabWrapper.Dispose();
                IabWrapper = null;
            }
        }

        
        /// <summary>
        /// Do what we need to prepare the store for use, and retryon failure.
        /// Some major issues we can run into:
        /// - in-app billing service was not connected so we cannot download items or do purchases.
        /// - if the store is not ready when prompting for purchase, then we recreate connection and start over again.
        /// - if we cannot prepare for use auto-retry a limited number of times within a limited amount of time.
        /// </summary>
        private void _PrepareForUse()
        {
            try
            {
                // The lock covers only this preparation step. The Instance getter creates the
                // singleton without a lock, so concurrent first access can build two instances.
                lock (this)
                {
                    //  if we are not set for use, and we are still on our first set of attempts, then try again to setup
                    if (!IsReadyForUse && _retriesLeftToLoadStore > 0 && Time.ApplicationTime >= _earliestTimeToTryLoadStore)
                    {
                        LoadStore();
                        // The counter is decremented whether or not LoadStore succeeds; the check
                        // below resets it on success.
                        _retriesLeftToLoadStore--;

                        if (IsReadyForUse)
                        {
                            //  if we are ready now, then reset the retry count
                            _retriesLeftToLoadStore = 2;
                        }

                        if (_retriesLeftToLoadStore <= 0)
                        {
                            //  if we failed to prepare for use, then wait a while
                            _earliestTimeToTryLoadStore = Time.ApplicationTime + Time.FromSeconds(20);

                            //  reset the retry count
                            _retriesLeftToLoadStore = 2;
                        }
                    }
                }
            }
            catch (Exception aEx)
            {
                PurchaseLog.Error("AppStore.Initialize() - failed: {0}", aEx);
            }
        }


        /// <summary>
        /// Attempt to setup store in proper thread, specific details depend on platform
        /// </summary>
        /// <returns>
        /// Returns true if the store is setup and ready for use.
        /// </returns>
        private bool LoadStore()
        {
            // The previous wrapper is disposed before a new one is made, so each load attempt
            // starts from a fresh connection.
            if (IabWrapper != null)
            {
                IabWrapper.Dispose();
            }

            IabWrapper = new InAppPurchaseManager(this);

            // The bool argument is ignored by _LoadStore; it is there only to fit the Func<K, T>
            // shape that ExecuteTask expects.
            ExecuteTask<bool, bool> ("LoadAppStore", _LoadStore, true);

            return IsReadyForUse;
        }


        /// <summary>
        /// attempting to setup device dependent app store.
        /// </summary>
        private bool _LoadStore(bool unusedArg = false)
        {
            // Cleared first so a timeout or exception leaves the store marked not ready.
            IsReadyForUse = false;

            try
            {
                //  contacts in-app billing and waits for it to complete loading its store.
                Task<bool> task = IabWrapper.LoadStore();
                TaskWait(task, 15);
                if (task.IsCompleted)
                {
                    IsReadyForUse = task.Result;
                }
                else
                {
                    AppendFailureMessage("InAppBilling Timed Out on Initialization.");
                    IsReadyForUse = false;
                }
            }
            catch (Exception aEx)
            {
                Log.Error("AppStore.LoadStore() - exception: {0}", aEx);
            }

            PurchaseLog.Info("LoadStore Result: {0}", IsReadyForUse);

            return IsReadyForUse;
        }


        public static PurchaseData ExecuteInAppPurchase(PurchaseOption option, out string failureMsg)
        {
            return Instance._ExecuteInAppPurchase(option, out failureMsg);
        }
        private PurchaseData _ExecuteInAppPurchase(PurchaseOption option, out string failureMsg)
        {
            failureMsg = null;
            // Reset here because AppendFailureMessage keeps appending; without the reset, messages
            // from earlier purchases would carry into this result.
            FailureMessage = null;

            try
            {
                // Reads Price before the store check; any exception from the getter is caught
                // below and the purchase returns null.
                _ = option.Price;
                UserAccount user = License.Instance.User;

                //  check if we are setup to do purchases
                if (!IsReadyForUse)
                {
                    PurchaseLog.Error("AppStore.ExecuteInAppPurchase() - failed.  Store not initialized.");
                    PurchaseLog.UploadBuffer("2_StoreNotInitialized");
                    failureMsg = "Online Store interface Failed to Initialize.";
                    return null;
                }

                //  otherwise, go for it
                PurchaseData pd = __ExecuteInAppPurchase(option);

                // The wrapper's purchase error comes first, and this class's accumulated
                // FailureMessage is appended after it, separated by a newline.
                failureMsg = IabWrapper != null && IabWrapper.PurchaseError != null ? IabWrapper.PurchaseError : "";
                if (FailureMessage != null)
                {
                    if (string.IsNullOrEmpty(failureMsg))
                    {
                        failureMsg = FailureMessage;
                    }
                    else
                    {
                        failureMsg += "\n" + FailureMessage;
                    }
                }

                if (pd == null)
                {
                    PurchaseLog.Error("Purchase Request was cancelled: {0}, {1}", option, failureMsg);
                    PurchaseLog.UploadBuffer("2_StoreCancelled");
                }
                else
                {
                    PurchaseLog.Info("ExecuteInAppPurchase succeeded: {0}", pd.GetSaveString());
                    PurchaseLog.UploadBuffer("2_PurchaseOccurred");

                    //  add result to our user record for apply/consume later on
                    bool foundDuplicate;
                    // The user record may swap pd for an instance it already holds; pd is passed
                    // by ref so the returned object is the one the account keeps.
                    user.AddUnconsumedPurchaseFromStore(ref pd, out foundDuplicate);
                    if (foundDuplicate)
                    {
                        PurchaseLog.Error("Somehow new Purchase is showing up as Duplicate: {0}", pd.GetSaveString());
                    }
                }

                return pd;
            }
            catch (Exception aEx)
            {
                PurchaseLog.Error("ExecuteInAppPurchase() - failed: {0},\n{1}", option, aEx);
                return null;
            }
        }


        private PurchaseData __ExecuteInAppPurchase(PurchaseOption option)
        {
            try
            {
                PurchaseLog.Info("Purchaser.PurchaseItem invoked: {0}", option);
                
                //  invoke alias-dependent purchase method
                var future = PurchaseItem(option);
                if (future != null)
                {
                    PurchaseLog.Info("Purchaser.PurchaseItem completed: {0}", future.GetSaveString());

                    //  give the system a little time to come down from blocking in-store or signup events
                    Utilities.ThreadSleep(400);

                    return future;
                } 
            }
            catch (Exception aEx)
            {
                PurchaseLog.Error("_ExecuteInAppPurchase() failed with exception: {0}, {1}", option.PurchaseCode, aEx);
            }

            return null;
        }


        /// <summary>
        /// </summary>
        /// <returns>
        /// Returns null for failure of in app purchase.  Otherwise, returns purchase data.
        /// </returns>
        internal PurchaseData PurchaseItem(PurchaseOption option)
        {
            // The outer timeout of 600 seconds leaves time for the store's purchase UI.
            // _PurchaseItem blocks on .Result with no inner timeout of its own.
            return ExecuteTask<PurchaseData, PurchaseOption>("PurchaseItem", _PurchaseItem, option, 600);
        }
        private PurchaseData _PurchaseItem(PurchaseOption option)
        {
            PurchaseLog.Info("PurchaseItem() - called: {0}", option);

            //  check if we have a valid purchase item to attempt purchasing
            if (option == null)
            {
                AppendFailureMessage("PurchaseItem() - null option");
                return null;
            }

            //  verify that we have a License
            if (License.Instance == null
                || License.Instance.User == null)
            {
                AppendFailureMessage("Failed to find iFly License on this device.");
                return null;
            }

            //  initiate a purchase attempt.
            return IabWrapper.PurchaseItem(option).Result;
        }


        public bool AcknowledgePurchase(PurchaseData pd)
        {
            // Skips the store call when the purchase is already acknowledged; an acknowledged
            // purchase returns true without contacting the store.
            if (pd.WasAcknowledged)
            {
                return true;
            }

            // The outer timeout of 7 seconds is longer than the 5-second inner TaskWait, so the
            // inner timeout path can still set FailureMessage before the outer wait gives up.
            return ExecuteTask<bool, PurchaseData>("AcknowledgePurchase", _AcknowledgePurchase, pd, 7);
        }
        private bool _AcknowledgePurchase(PurchaseData pd)
        {
            bool ret = false;
            try
            {
                Task<bool> task = IabWrapper.AcknowledgePurchaseAsync(pd);
                TaskWait(task, 5);
                if (task.IsCompleted)
                {
                    ret = task.Result;
                    // A store denial records WasAcknowledged as false rather than leaving the
                    // earlier value.
                    pd.WasAcknowledged = ret;
                    if (!ret)
                    {
                        if (string.IsNullOrEmpty(pd.FailureMessage))
                        {
                            pd.FailureMessage = "Acknowledge Request was denied by the Store.";
                        }
                    }

                    return ret;
                }

                //  otherwise, ret refl'ects failure due to timeout?
                pd.FailureMessage = "Acknowledge Task Failed to complete.  Status = '" + task.Status  + "'.";
                PurchaseLog.Warn("AcknowledgePurchase() - failed, status: {0}, {1}", task.Status, pd);

            }
            catch (Exception aEx)
            {
                pd.FailureMessage = "Acknowledge Request Failed with Exception: '" + aEx.Message + "'.";
                PurchaseLog.Warn("_AcknowledgePurchase() - exception: {0}, {1}", pd.ShortDescription, aEx.Message);
            }

            return ret;
        }


        public static bool UpdateUnconsumedPurchases(UserAccount user)
        {
            if (user == null)
            {
                return true;
            }

            if (!Instance.IsReadyForUse)
            {
                return false;
            }

            return Instance._UpdateUnconsumedPurchases(user);
        }


        private bool _UpdateUnconsumedPurchases(UserAccount user)
        {
            // Re-entry guard: a nested or overlapping call returns false instead of waiting. The
            // flag is not synchronized across threads.
            if (_isUpdatingUnconsumedPurchases)
            {
                return false;
            }
            
            _isUpdatingUnconsumedPurchases = true;
            
            try
            {
                // The 60-second limit bounds GetPurchasesInStore, which blocks until it gets a
                // result or an error.
                bool ret = ExecuteTask<bool, UserAccount>("UpdateUnconsumedPurchases", __UpdateUnconsumedPurchases, user, 60);

                // Runs even when the store query failed, so duplicate orphan purchases are still
                // pruned from the existing list.
                _PurgeDuplicateConsumedPurchases(user);

                return ret;
            }
            finally
            {
                _isUpdatingUnconsumedPurchases = false;
            }
        }


        /// <summary>
        /// For each ProductID, keeps one record. A later record that is missing from the store and
        /// not yet applied is dropped when an earlier record with the same ProductID is already
        /// kept. Records that are applied or still present in the store always overwrite the map
        /// entry and are never removed. For example, with [A in store, A missing and unapplied],
        /// the second A is purged.
        /// </summary>
        private void _PurgeDuplicateConsumedPurchases(UserAccount user)
        {
            try
            {
                if (user.UnconsumedPurchases.Count == 0)
                {
                    return;
                }


                //  we seem to be able to get them here, so remove old and leave this set as authorative

                //  first create replaces locked
                Dictionary<string, PurchaseData> byTransId = new Dictionary<string, PurchaseData>(user.UnconsumedPurchases.Count);
                List<PurchaseData> removals = new List<PurchaseData>();
                foreach (PurchaseData pd in user.UnconsumedPurchases)
                {
                    if (pd.IsMissingFromStore && !pd.HasBeenApplied && byTransId.ContainsKey(pd.ProductID))
                    {
                        //  we have a duplicate missing transaction that we are replacing, mark for removal
                        removals.Add(pd);
                    }
                    else
                    {
                        //  otherwise, this is the newest transaction
                        byTransId[pd.ProductID] = pd;
                    }
                }

                //  do the removal in sync
                if (removals.Count > 0)
                {
                    // Removal happens under the list's lock, but the scan above reads the list
                    // without it.
                    lock (user.UnconsumedPurchases)
                    {
                        foreach (PurchaseData pd in removals)
                        {
                            user.UnconsumedPurchases.Remove(pd);
                            PurchaseLog.Warn("Purging Orphaned Purchase: {0}", pd.GetSaveString());
                        }
                    }

                    PurchaseLog.UploadBuffer("PurgedOrphans: " + removals.Count);
                    // Saved only when something was removed, so the device copy matches the pruned
                    // list.
                    License.Instance.SaveOnDevice();
                }
            }
            catch (Exception aEx)
            {
                PurchaseLog.Warn("_PurgeDuplicateConsumedPurchases() - exception: {0}", aEx.Message);
            }
        }


        private bool __UpdateUnconsumedPurchases(UserAccount user)
        {
            try
            {
                //  this request blocks until successful, or error.
                List<PurchaseData> updatedPurchases = IabWrapper.GetPurchasesInStore();
                if (updatedPurchases == null)
                {
                    return false;
                }

                //  indicate that now we have a synced list
                PurchaseData.OnStartedProcessingUnconsumedPurchases();

                //  add results to the source to ensure our records are up-to-date.
                foreach (PurchaseData tmp in updatedPurchases)
                {
                    //  user will own the added item
                    PurchaseData pd = tmp;
                    bool foundDuplicate;
                    user.AddUnconsumedPurchaseFromStore(ref pd, out foundDuplicate);
               
                    // A purchase the store reports but the user record did not already hold is
                    // logged as unexpected; it is still added.
                    if (!foundDuplicate)
                    {
                        PurchaseLog.Error("Store shows unexpected Purchase: {0}", pd);
                    }

                    //  since we get it from the store, validate it is accepted already
                    if (!pd.WasAcknowledged && pd.IsPaymentComplete)
                    {
                        AcknowledgePurchase(pd);
                    }
                }

                return true;
            }
            catch (Exception aEx)
            {
                PurchaseLog.Error("ProcessUnconsumedPurchases() - exception: {0}", aEx);
                return false;
            }
        }


        public static bool ConsumePurchase(PurchaseData pd)
        {
            try
            {
                bool ret = false;
                // Reading Instance may trigger another store load attempt.
                if (Instance.IsReadyForUse)
                {
                    ret = Instance._ConsumePurchase(pd);
                    if (!ret)
                    {
                        pd.FailureMessage = "Consume Purchase Failed to Complete.";
                    }
                }
                else
                {
                    pd.FailureMessage = "Consume Request Failed Store Connection.";
                    PurchaseLog.Error("ConsumeFailed-NotReady: {0}, {1}", Instance.IsReadyForUse, pd);
                }

                // A failed log upload turns the result into false even when consumption succeeded,
                // so callers keep the purchase queued.
                if (!PurchaseLog.UploadBuffer("Consumed: " + pd.ProductID))
                {
                    return false;
                }

                return ret;
            }
            catch (Exception aEx)
            {
                pd.FailureMessage = "Consume Request Failed with Exception: " + aEx.Message;
                PurchaseLog.Error("RecordPurchases() - exception: {0}", aEx);
            }

            return false;
        }
        
        private bool _ConsumePurchase(PurchaseData pd)
        {
            // The 15-second outer limit covers the 12-second inner TaskWait plus the log upload
            // that follows it.
            return ExecuteTask<bool, PurchaseData>("ConsumePurchase", __ConsumePurchase, pd, 15);
        }
        private bool __ConsumePurchase(PurchaseData pd)
        {
            try
            {
                Task<bool> task = IabWrapper.ConsumePurchase(pd);
                TaskWait(task, 12);
                if (!task.IsCompleted)
                {
                    pd.FailureMessage = "Consume Request Timed Out.";
                    Log.Warn("ConsumePurchase() - timed out waiting for Store.");
                    return false;
                }

                bool ret = task.Result;

                if (ret)
                {
                    pd.WasConsumed = true;
                    PurchaseLog.Info("ConsumePurchase() - succeeded: {0}", pd.ShortDescription);
                }
                else
                {
                    pd.FailureMessage = "Consume Request Failed.";
                    PurchaseLog.Warn("ConsumeRecord-FAILED: {0}", pd);
                }

                // This is the same upload gate as ConsumePurchase, which uploads again afterwards.
                // A consume that succeeded still reports false when the upload fails.
                if (!PurchaseLog.UploadBuffer("Consumed: " + pd.ProductID))
                {
                    return false;
                }

                return ret;
            }
            catch (Exception aEx)
            {
                pd.FailureMessage = "Consume Request Exception: " + aEx.Message;
                PurchaseLog.Error("_ConsumePurchase() - exception: {0}", aEx.Message);
            }

            return false;
        }



        /// <summary>
        /// Launches a Task with a timeout, and returns the result.
        /// </summary>
        /// <remarks>
        /// Commonly, this method is launched on a separate thread for the task (and its timeout),
        /// Since the UI thread is processing messages continually, and doing concurrent 
        /// processing as directed by the platform.  Ideally, tasks would reject concurrent processing,
        /// but we have some that will try to do this internally and may fail if run on the UI thread.
        /// </remarks>
        public static T ExecuteTask<T, K>(string reason, Func<K, T> taskLauncher, K arg, int secTimeout = 0)
        {   //  *** Some Tasks do not exhibit well when run from a Task!
            // This is a static flag that is neither interlocked nor locked, so two callers can
            // both pass this check; it only logs the overlap.
            if (s_IsExecutingTask)
            {
                Log.Warn("AppStore.ExecuteTask() - called in parallel with another task: {0}", reason);
            }

            s_IsExecutingTask = true;
            T ret = default(T);
            try
            {
                // On the UI thread the work goes through ExecuteLongAction; off the UI thread it
                // runs inline. Either way the result comes from _ExecuteTask.
                if (CurrentState.IsUIThread)
                {
                    Platform.Instance.ExecuteLongAction(reason, delegate()
                    {
                        ret = _ExecuteTask(reason, taskLauncher, arg, secTimeout);
                    });
                }
                else
                {
                    ret = _ExecuteTask(reason, taskLauncher, arg, secTimeout);
                }
            }
            catch (Exception aEx)
            {
                Log.Error("AppStore.ExecuteTask() - failed: {0}, {1}", reason, aEx);
            }
            finally
            {
                // Cleared in finally so a throwing task or launcher never leaves the flag set; the
                // flag only produces a warning and does not block a second caller.
                s_IsExecutingTask = false;
            }

            return ret;
        }
        /// <summary>
        /// Runs the launcher on its own thread and pumps platform events every 100 ms until it
        /// finishes or the timeout passes, so the caller's thread keeps handling messages while it
        /// waits. A secTimeout of 0 means 60 seconds.
        /// </summary>
        private static T _ExecuteTask<K, T>(string reason, Func<K, T> taskLauncher, K arg, int secTimeout)
        {
            T ret = default(T);

            try
            {
                bool isDone = false;
                Thread loader = new Thread
                (
                    new ThreadStart(delegate()
                    {
                        try
                        {
                            // ret is captured by the closure; if the timeout expires first, the
                            // caller returns default(T) and any later assignment here is not seen.
                            ret = taskLauncher.Invoke(arg);
                        }
                        catch (Exception aEx)
                        {
                            Log.Error("AppStore._ExecuteTask() - Task exception: {0}, {1}", reason, aEx);
                        }
                        finally
                        {
                            // Set in finally so the wait loop ends even when the launcher throws.
                            isDone = true;
                        }
                    })
                );
                loader.Name = reason;
                loader.Start();

                if (secTimeout == 0)
                {
                    secTimeout = 60;
                }
                Time timeOutTime = Time.ApplicationTime + Time.FromSeconds(secTimeout);
                while (!isDone && Time.ApplicationTime < timeOutTime)
                {
                    Platform.Instance.DoEvents(reason);
                    Utilities.ThreadSleep(100);
                    // Application time is refreshed here so the timeout comparison in the loop
                    // condition advances; without it the loop could spin past the timeout.
                    Time.UpdateApplicationTime();
                }

                //  give the system a small amount of time to cleanup blocking thread
                Utilities.ThreadSleep(100);

                if (loader.IsAlive)
                {
                    try
                    {
                        // Thread.Abort throws PlatformNotSupportedException on .NET 8; the empty
                        // catch swallows it and the loader thread keeps running in the background.
                        loader.Abort();
                    }
                    catch
                    {
                        //  make sure sysstem has come down
                    }
                }
            }
            catch (Exception aEx)
            {
                Log.Error("AppStore.ExecuteTask() - failed: {0}, {1}", reason, aEx);
            }

            return ret;
        }

        public string FailureMessage { get; private set; }
        
        /// <summary>
        /// Messages accumulate separated by newlines. A format failure keeps the raw text with a
        /// marker instead of throwing. It returns false only for an empty message.
        /// </summary>
        public bool AppendFailureMessage(string msg, params object[] args)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return false;
            }

            if (args != null && args.Length > 0)
            {
                try
                {
                    msg = string.Format(msg, args);
                }
                catch
                {
                    msg = "<FMTERR>" + msg;
                }
            }

            if (string.IsNullOrEmpty(FailureMessage))
            {
                FailureMessage = msg;
            }
            else
            {
                FailureMessage = FailureMessage + "\n" + msg;
            }

            PurchaseLog.Error("ISSUE: " + msg);

            return true;
        }


        public static void TaskWait(Task task, int seconds)
        {
            // Waits up to the given number of seconds and then returns without cancelling; callers
            // check IsCompleted to tell a finish from a timeout.
            task.Wait(1000 * seconds);
        }



        /// <summary>
        /// A single store purchase. It is saved as a pipe-delimited line: an application-state
        /// prefix character plus the PaymentStatus name, then
        /// ProductID|date|TransactionID|PurchaseToken.
        /// </summary>
        public class PurchaseData
        {
            public readonly string ProductID;
            public readonly DateTime PurchaseDate;
            public readonly string TransactionID;
            public readonly string PurchaseToken;

            public readonly PurchaseOption Option;
            public string FailureMessage;
            public readonly string Receipt;

            private Time _storeValidationTime;

            public PurchaseApplicationState ApplicationState;
            public PurchaseState PaymentStatus;


            public Time EarliestTimeToShowNextErrorMessage;

            /// <summary>
            /// The prefix characters must stay in sync between _ConvertAppStateToPrefix and
            /// _ConvertPrefixToAppState; changing one without the other breaks reading saved
            /// records.
            /// </summary>
            private const char UnappliedPrefx = '-';


            public bool IsInvalid
            {
                get { return Option == null; }
            }


            public bool WasAlreadyApplied { get; set; }

            public bool HasBeenApplied
            {
                // Relies on enum order: only FullyApplied counts as applied, and LocallyApplied
                // does not.
                get { return ApplicationState >= PurchaseApplicationState.FullyApplied; }
            }


            public bool IsPaymentComplete
            {
                get
                {
                    return PaymentStatus == PurchaseState.Purchased || PaymentStatus == PurchaseState.Restored;
                }
            }


            public bool IsPaymentPending
            {
                get
                {
                    return PaymentStatus == PurchaseState.PaymentPending || PaymentStatus == AppStore.PurchaseState.Purchasing;
                }
            }


            public bool WasAcknowledged { get; set; }
            
            public bool WasConsumed { get; set; }

            public bool IsFromSandbox { get; set; }

            private PurchaseData(string productID, DateTime purchaseDate, string transactionID, string purchaseToken,
                                    PurchaseState paymentState, PurchaseApplicationState appState, bool wasAcknowledged)
            {
                ProductID = productID;
                PurchaseDate = purchaseDate;
                TransactionID = transactionID;

                PurchaseToken = purchaseToken;

                Option = PurchaseOption.GetOption(ProductID, DeviceInfo.LocalPlatform);
                // Tokens containing '|' are rewritten to "___" in CreateFromData, so the receipt
                // always splits into exactly four fields.
                Receipt = ProductID + "|" + _ConvertDateToString(PurchaseDate) + "|" + TransactionID + "|" + PurchaseToken;

                ApplicationState = appState;
                PaymentStatus = paymentState;
                WasAcknowledged = wasAcknowledged;

                if (Option == null)
                {
                    PurchaseLog.Error("PurchaseData.Construct() - failed, can't find Option: {0}", Receipt);
                }
            }


            public string GetSaveString()
            {                
                return _ConvertAppStateToPrefix(ApplicationState)
                        + PaymentStatus.ToString()
                        + '|' + Receipt;
            }
            private static string _ConvertDateToString(DateTime date)
            {
                return Subscription.FormatDate(date);
            }

            /// <summary>
            /// was this puchase since used/lost somehow from the store??
            /// </summary>
            private static Time s_TimeUnconsumedPurchasesProcessed = Time.ApplicationTime;
            /// <summary>
            /// True when this record has not been validated since the most recent store sync
            /// started. _storeValidationTime starts at its default, so a new record counts as
            /// missing until OnValidatedAgainstStore is called.
            /// </summary>
            public bool IsMissingFromStore
            {
                get { return _storeValidationTime < s_TimeUnconsumedPurchasesProcessed; }
            }


            public bool ShouldWarnUserOfFailedInstall
            {
                get
                {
                    if (!IsMissingFromStore)
                    {
                        return true;
                    }

                    // A record missing from the store warns the user only if it was acknowledged,
                    // since that shows the store once accepted it.
                    return WasAcknowledged;
                }
            }


            public static void OnStartedProcessingUnconsumedPurchases()
            {
                s_TimeUnconsumedPurchasesProcessed = Time.ApplicationTime;
            }


            public void OnValidatedAgainstStore()
            {
                _storeValidationTime = Time.ApplicationTime;
            }


            //  The number of days since the purchase date, by the license clock.
            public int DaysSincePurchase()
            {
                TimeSpan delta = LicenseDate.GetNow() - PurchaseDate;
                // Truncates toward zero, so an age of 59.9 days counts as 59.
                int ret = (int)delta.TotalDays;
                
                if (ret < 0)
                {
                    Log.Error("PurchaseData.DaysSincePurchase() - was negative, treating this like hacker: {0}, {1}", ret, ShortDescription);
                    // A negative age, meaning a purchase date later than the license clock, is
                    // forced to 99 days. That puts it outside the 60-day window of
                    // IsValidDateRange.
                    ret = 99;
                }

                return ret;
            }


          

            /// <summary>
            /// The checks run in order, and the first one that fails rejects the purchase. A
            /// purchase must have a token, a known Option, be present in the store, be within the
            /// date window, be paid and be acknowledged.
            /// </summary>
            public bool ShouldBeApplied
            {
                get
                {
                    if (IsFromSandbox)
                    {   //  we don't want these records anymore since they are not supported any more here.
                        return false;
                    }

                    //  we ignore purchases that we never received the purchase token for
                    //  we need this for server side validation.  Should never see it, since consume will fail
                    //  if it is not a known transaction ID to the store device.
                    if (string.IsNullOrEmpty(PurchaseToken))
                    {
                        return false;
                    }

                    //  The following checks make sure this purchase should be accepted and applied.
                    if (IsInvalid)
                    {
                        return false;
                    }

                    if (IsMissingFromStore)
                    {
                        return false;
                    }

                    if (!IsValidDateRange)
                    {
                        return false;
                    }

                    if (!IsPaymentComplete)
                    {
                        return false;
                    }

                    if (!WasAcknowledged)
                    {
                        return false;
                    }

                    return true;
                }
            }

         
            public bool IsValidDateRange
            {
                get
                {
                    //  flag indicates whether we should check for a time and date in relation to the program being created.
                    //  unncessary at the present time, since we are checking this server side.  Really this was here to
                    //  combat if they changed the device date to accept 2018 expirations.  Or you could view this problem as
                    //  if it were historical, and accept expirations in the future if they changed the device date to be into the future.

                    //  had some users complain about this check, so could be a problem with the
                    //  license date verification process

                    //  giving projects for users a generous starting date to cover any purchases from then.
                    //  this will be less important when do validation serverside, but that proved hard so we can
                    //  get the current season out.
                    DateTime mustBeAfterThis = new DateTime(2021, 9, 12);
                    if (PurchaseDate < mustBeAfterThis)
                    {
                        return false;
                    }

                    //  what if clock was moved backwards?   Reject really negative date results?
                    //  any purchases made via clock set into future get rejected here by device,
                    //  called a 'false purchase date'.
                    const int maxDaysSincePurchaseDate = 60;            //  like 31 day subscriptions, plus some grace
                    int days = DaysSincePurchase();

                    //  now pass if days are non-negative and not too far into the future
                    if (days >= 0 && days <= maxDaysSincePurchaseDate)
                    {
                        return true;
                    }

                    return false;
                }
            }


            /// <summary>
            /// A pending purchase that is still in the store is kept regardless of its age.
            /// Otherwise the age limit is 3 days when missing from the store, 10 days when the
            /// Option is unknown, and 30 days otherwise, and the comparison is strictly greater.
            /// Missing takes priority over invalid.
            /// </summary>
            public bool ShouldPurgeStoreRecord
            {
                get 
                {
                    if (HasBeenApplied)
                    {
                        return true;
                    }

                    if (IsFromSandbox)
                    {
                        return true;
                    }

                    if (IsPaymentPending && !IsMissingFromStore)
                    {
                        return false;
                    }

                    //  how many days should we keep trying to purge this record?
                    int maxDaysSincePurchase = 30;                      //  like 31 day subscriptions, plus some grace
                    if (IsMissingFromStore)
                    {
                        maxDaysSincePurchase = 3;
                    }else if (IsInvalid)
                    {
                        maxDaysSincePurchase = 10;                       //  to allow for fixes to PurchaseOption processing
                    }

                    if (DaysSincePurchase() > maxDaysSincePurchase)
                    {   //  too old, probably store did not ACK consumption of record, yet it applied
                        //  it to the user at some point when that code was bad.
                        return true;
                    }

                    return false;
                }
            }


            private static char _ConvertAppStateToPrefix(PurchaseApplicationState appState)
            {
                switch (appState)
                {
                    case PurchaseApplicationState.NotApplied:           //  legacy-state for backward compatibility
                        return UnappliedPrefx;

                    case PurchaseApplicationState.INVALID:
                        return '!';

                    case PurchaseApplicationState.LocallyApplied:
                        return '>';

                    case PurchaseApplicationState.FullyApplied:
                        return '+';
                }

                return UnappliedPrefx;
            }

            private static PurchaseApplicationState _ConvertPrefixToAppState(char prefix)
            {
                switch (prefix)
                {
                    case UnappliedPrefx:
                        return PurchaseApplicationState.NotApplied;

                    case '!':
                        return PurchaseApplicationState.INVALID;

                    case '>':
                        return PurchaseApplicationState.LocallyApplied;

                    case '+':
                        return PurchaseApplicationState.FullyApplied;
                }

                return PurchaseApplicationState.NotApplied;
            }


            public override string ToString()
            {
                return ShortDescription;
            }


            public string ShortDescription
            {
                get { return (IsMissingFromStore ? "??" : "") + "Purchase[" + _ConvertAppStateToPrefix(ApplicationState) + PaymentStatus.ToString()
                                                                            + ", " + ProductID + ", " + _ConvertDateToString(PurchaseDate); }
            }


            public static PurchaseData CreateFromText(string textData)
            {
                try
                {
                    // Older records stored tokens with "___". That text is turned back into '|'
                    // before splitting, so a token with a real pipe splits into extra parts and
                    // fails the five-part check.
                    if (textData.Contains("___"))
                    {
                        textData = textData.Replace("___", "|");
                    }

                    // -- Supports Updated "A" LK-Spec with ___ Delimiters

                    string[] parts = textData.Split('|');
                    // Parts are: [0] state prefix plus PaymentStatus name, [1] ProductID, [2]
                    // date, [3] TransactionID, [4] PurchaseToken.
                    if (parts.Length == 5)
                    {
                        if (Subscription.ParseDate(parts[2], out var dt))
                        {
                            string paymentStateStr = parts[0];
                            // At least two characters are needed: one for the prefix and at least
                            // one for the enum name.
                            if (paymentStateStr.Length > 1)
                            {
                                PurchaseApplicationState appState = _ConvertPrefixToAppState(paymentStateStr[0]);

                                //  second letter maps to an LK enum type
                                if (Enum.TryParse(paymentStateStr.Substring(1), out PurchaseState paymentState))
                                {
                                    return new PurchaseData(parts[1],
                                                            dt,
                                                            parts[3],
                                                            parts[4],
                                                            paymentState,
                                                            appState,
                                                            false);       //  not ack initially
                                }
                            }
                        }
                    }
                }
                catch (Exception aEx)
                {
                    // Any exception falls through to the format error below and returns null.
                    Log.ErrorLimited("PurchaseData.CreateFromText() - exception: {0}", aEx);
                }

                Log.ErrorLimited("PurchaseData - bad format error: {0}", textData);
                return null;
            }


            public static PurchaseData CreateFromData(PurchaseState paymentState, 
                                                        bool ack,
                                                        string productId, 
                                                        DateTime purchaseDate, 
                                                        string transactionId, 
                                                        string purchaseToken)
            {
                //  tokens from iOS had | in the string which wreaks havoc in our pipe delim approach to
                //  parsing, so we convert them here to ___
                if (purchaseToken.Contains("|"))
                {
                    purchaseToken = purchaseToken.Replace("|", "___");
                }

                return new PurchaseData(productId, purchaseDate, transactionId, purchaseToken, 
                                        paymentState, 
                                        PurchaseApplicationState._Unknown, 
                                        ack);
            }


            public void JsonSerializeForValidation(Data.JsonObject obj)
            {
                _SerializeFieldValues(obj, "PurchaseCode", "DaysSincePurchase", "ReceiptCode");
            }


            private void _SerializeFieldValues(Data.JsonObject obj, params string[] fieldNames)
            {
                foreach (string key in fieldNames)
                {
                    string val = _GetFieldValue(key);
                    if (val != null)
                    {
                        obj.Add(key, val);
                    }
                }
            }

            private string _GetFieldValue(string fieldName)
            {
                switch (fieldName)
                {
                    case "PurchaseCode":
                        // Throws if Option is null; callers should check IsInvalid first.
                        return Option.PurchaseCode2;

                    case "DaysSincePurchase":
                        return DaysSincePurchase().ToString();

                    case "ReceiptCode":
                        return PurchaseToken;

                    default:
                        Log.Error("PurchaseOption._GetField() - unsupported field: {0}", fieldName);
                        return null;
                }
            }


        }   //  class PurchaseData


        /// <summary>
        /// Order matters: code compares these values with &lt; and &lt;=, so insert new states only
        /// in their place in that ordering.
        /// </summary>
        public enum PurchaseApplicationState : byte
        {
            /// <summary>
            /// Not mapped to a prefix; saving writes it as '-', which reads back as NotApplied.
            /// </summary>
            _Unknown,
            NotApplied,
            INVALID,
            LocallyApplied,
            FullyApplied
        }


        public enum PurchaseState : byte
        {
            //  enum values for Purchase state and reference for Purchase.cs
            _None,
            Purchased,
            Canceled,
            Purchasing,
            Failed,
            Restored,
            Deferred,
            PaymentPending,
            Unknown,
        };


        public class PurchaseHandler
        {

            public PurchaseHandler (IForm uiContext, UserAccount account)
            {
                _uiContext = uiContext;
                _account = account;
            }

            private IForm _uiContext;
            private UserAccount _account;

            private List<PurchaseData> UnconsumedPurchases
            {
                get { return _account.UnconsumedPurchases; }
            }
            public int FailedAttemptsToApplyPurchases { get; private set; }

            /// <summary>
            /// These static maps are keyed by PurchaseToken and shared across handlers. A purchase
            /// moves from Applied to Notified once the user has been told, so each success dialog
            /// shows only once per run.
            /// </summary>
            public static Dictionary<string, PurchaseData> PurchasesApplied = new Dictionary<string, PurchaseData>();
            public static Dictionary<string, PurchaseData> PurchasesNotified = new Dictionary<string, PurchaseData>();
            private static PurchaseData s_DoNotCheckStatusForThisPurchase = null;


            /// <summary>
            /// The purchase is consumed and removed from the queue only after it is applied both
            /// locally and on the server. If applying fails, it stays queued for a later retry.
            /// </summary>
            public bool ApplyPurchase(PurchaseData pd)
            {   //  somehow, old purchases are still finding their way into the unapplied list, so
                //  we check if it shouldn't be applied and boot it out of there.
                if (!pd.ShouldBeApplied)
                {
                    if (pd.IsFromSandbox)
                    {   //  we don't want these records anymore since they are not supported any more here.
                        // Sandbox purchases are consumed so the store stops returning them. They
                        // are never applied.
                        AppStore.ConsumePurchase(pd);
                    }

                    return false;
                }

                try
                {
                    // This locks the account object itself, not its UnconsumedPurchases list,
                    // which is what the purge step locks.
                    lock (_account)
                    {    //  synched here, since user lock is held elsewhere and probably involves this call.

                        if (_ApplyPurchase(pd))     
                        {
                             if (AppStore.ConsumePurchase(pd))
                             {
                                 _account.RemoveUnconsumedPurchase(pd);

                                 return true;
                             }
                        }
                    }
                }
                catch (Exception aEx)
                {
                    PurchaseLog.Error("User.ApplyPurchase() - exception: {0}", aEx);
                }

                PurchaseLog.Error("User.ApplyPurchase() - failed: {0}", pd);
                PurchaseLog.UploadBuffer("User.FailedToApply");

                return false;
            }
            private bool _ApplyPurchase(PurchaseData pd)
            {
                PurchaseOption purchased = pd.Option;

                bool wasAlreadyApplied = pd.HasBeenApplied;

                // Local apply runs only for _Unknown or NotApplied. Requeued records that were
                // already applied locally or on the server skip straight to the server step.
                if (pd.ApplicationState <= PurchaseApplicationState.NotApplied)
                {   //  apply to user account, which updates the user's 
                    //  internal dictionary of PurchaseOptions.
                    string failMsg;
                    List<PurchaseOption> failedApply = purchased.Apply(
                                                License.Instance.User,
                                                License.Instance.DeviceID,
                                                0,
                                                out failMsg,
                                                DeviceInfo.LocalPlatform);
                    if (failedApply.Count > 0 || failMsg != null)
                    {
                        pd.FailureMessage = failMsg;

                        PurchaseLog.Error("Purchase failed to apply all Options locally: {0}, {1}", failedApply.Count, purchased);

                        License.Instance.SaveOnDevice();

                        return false;
                    }
                }

                //  keep any SERVER APPLIED status if we stepped on the pd here because it was requeyed
                if (pd.ApplicationState < PurchaseApplicationState.LocallyApplied)
                {
                    pd.ApplicationState = PurchaseApplicationState.LocallyApplied;
                }

                License.Instance.SaveOnDevice();
                PurchaseLog.Info("Purchase Applied on Device: {0}, {1}", UnconsumedPurchases.Count, purchased);

                //  send to server
                bool applyCompleted = ApplyPurchaseOnServer(pd);

                //  Upgrade to Fully Applied if the apply succeeds (iOS - both client and server applied), offline will be Locally Applied
                if (applyCompleted)
                {
                    if (pd.ApplicationState < PurchaseApplicationState.FullyApplied)
                    {
                        pd.ApplicationState = PurchaseApplicationState.FullyApplied;
                        PurchasesApplied[pd.PurchaseToken] = pd;
                    }
                    else if (wasAlreadyApplied && !PurchasesApplied.ContainsKey(pd.PurchaseToken))
                    {
                        pd.WasAlreadyApplied = true;
                    }
                }
                else
                {  //  for debugging
                    PurchaseLog.UploadBuffer("Failed-ApplyOnServer: " + pd.ProductID);
                }

                Server.UserRefresh(_account);
                License.Instance.SaveOnDevice();
                return applyCompleted;
            }
            

            /// <summary>
            /// N.B. Note this method assumes this happens after (licensed) user was verified by local
            /// device Account creation on server (LicenseClient projects).
            /// </summary>
            private bool ApplyPurchaseOnServer(PurchaseData pd)
            {
                int tries = 0;
                double daysSincePurchase = (LicenseDate.GetNow() - pd.PurchaseDate).TotalDays;

                string errorText = "";
                LRC result = Server.PurchaseApply(_account, License.Instance.Device, pd, out errorText);
                bool attemptRejected = false;
                    
                PurchaseLog.Info("ApplyPurchase Result: {0}, {1}", result, pd.Option);
                // PurchaseApply is called once before the loop and result is never refreshed, so
                // all three passes judge the same response.
                while (tries < 3)
                {
                    switch (result)
                    {
                        case LRC.OK:
                            PurchaseLog.Info("ApplyPurchase() completed: {0}", pd.Option);
                            return true;

                        case LRC.Rejected:
                            attemptRejected = true;

                            // The server reporting the purchase as already applied counts as
                            // success, so the purchase can still be consumed.
                            if (errorText.Contains("already been applied"))
                            {
                                PurchaseLog.Warn("ApplyPurchases() - submitted duplicate transaction id!: {0}", pd.Receipt);
                                return true;
                            }
                            PurchaseLog.Warn("ApplyPurchase() - attempt rejected, may retry: {0}", tries);
                            break;

                        default:
                            PurchaseLog.Warn("ApplyPurchase() - attempt failed: {0}, {1}", tries, result);
                            break;
                    }        
                    tries++;
                }

                // max tries exceeded
                if (attemptRejected)
                {

                    Server.ErrorReport(_account, "Giving up on attempting to apply purchase: " + pd.Option.GetFullName(true));
                    PurchaseLog.Error("_ApplyPurchase() failed: {0}", pd.Option.GetFullName(true));

                    FailedAttemptsToApplyPurchases++;
                    iMessageBox.ShowModal(_uiContext,
                                            "Your purchase has '" + pd.Option.GetFullName(true) + "' has failed to be applied by our server.\n\n"
                                            + "Please contact our support desk for assistance on completing your purchase (efbsupport.example/support).\n\n"
                                            + "DETAILS:  The error message returned by our server is:\n   \"" + errorText + "\".",
                                            "Purchase Rejected by Server - Contact Support!",
                                            iMessageBox.Buttons.OK);

                    // The choice to give up is offered only after more than three rejected
                    // attempts by this handler.
                    if (FailedAttemptsToApplyPurchases > 3
                        && iMessageBox.ShowModal(_uiContext,
                                                "Do you want to keep retrying purchase application?\n\n"
                                                + "If you answer 'No', then you will need to contact our support desk for assistance on completing your purchase (efbsupport.example/support).",
                                                "Keep Retrying or Contact Support!",
                                                iMessageBox.Buttons.YesNo) == iDialogResult.No)
                    {
                        PurchaseLog.Error("ApplyPurchase() failed - QUIT");

                        if (iMessageBox.ShowModal(_uiContext,
                                                "You are giving up on purchase application, which means that you MUST contact our support desk for assistance on completing your purchase (efbsupport.example/support).\n\n"
                                                + "Tap 'OK' to proceed with this, otherwise, 'Cancel' to keep on trying.",
                                                "Abort Purchase Attempts - Confirm?",
                                                iMessageBox.Buttons.OK) == iDialogResult.OK)
                        {
                            PurchaseLog.Error("ApplyPurchase() failed - DELETED! : {0}", pd);
                            // The purchase is dropped from the queue only when the log upload
                            // succeeds, so a record of the user's choice reaches the server first.
                            if (PurchaseLog.UploadBuffer("FAILED-UserGiveUp-ApplyPurchase"))
                            {
                                _account.RemoveUnconsumedPurchase(pd);
                            }
                            else
                            {
                                iMessageBox.ShowModal(_uiContext,
                                                        "iFly failed to connect with iFly Subscription server.  Attempt to remove this purchase from the queue failed.",
                                                        "Server Error - Cannot Cancel",
                                                        iMessageBox.Buttons.OK);
                            }
                        }
                    }
                }
                else
                {
                    PurchaseLog.Error("ApplyPurchase() failed communications: {0}", pd.Option.GetFullName(true));

                    iMessageBox.ShowModal(_uiContext,
                                            "Your purchase has '" + pd.Option.GetFullName(true) + "' has failed to be applied by our server as the server currently cannot be reached."
                                            + "  Please check your WiFi and internet connections, then restart iFly to retry purchase application.\n\n"
                                            + "Or you can contact our support desk for assistance on completing your purchase (efbsupport.example/support).",
                                            "Server Communications Failed - Contact Support!",
                                            iMessageBox.Buttons.OK);
                }

                pd.FailureMessage = "Unable to apply Purchase on iFly Server.";
                return false;
            }   //  ApplyPurchaseOnServer()


            public void HandlePurchaseCompleted(PurchaseOption option, PurchaseData pd, string failureMsg, int autoRetriesOnPending = 0)
            {
                try
                {
                    _HandlePurchaseCompleted(option, pd, failureMsg, autoRetriesOnPending);
                }
                catch (Exception aEx)
                {
                    PurchaseLog.Error("HandlePurchaseCompleted() - exception: {0}", aEx);
                    PurchaseLog.UploadBuffer("HandlePurchaseCompleted-FAILED");
                }
            }
            private void _HandlePurchaseCompleted(PurchaseOption option, PurchaseData pd, string failureMsg, int autoRetriesOnPending)
            {
                if (pd.FailureMessage != null)
                {
                    if (string.IsNullOrEmpty(failureMsg))
                    {
                        failureMsg = pd.FailureMessage;
                    }
                    else
                    {
                        failureMsg += "\n" + pd.FailureMessage;
                    }
                }

                // Applied purchases show a single success notice, keyed by token across the whole
                // session.
                if (pd.HasBeenApplied)
                {
                    if (!pd.WasAlreadyApplied)
                    {   //  Don't display if we already displayed a notice for this purchase (assuming I already told you about it)
                        //  SAFREQT-89
                        if (!PurchasesNotified.ContainsKey(pd.PurchaseToken))
                        {
                            iMessageBox.ShowModal(_uiContext,
                                                    "Congratulations.  Your " + option.Price.DisplayValue + " purchase has been made and applied:\n\nItem: "
                                                    + option.GetFullName(true),
                                                    "Congratulations - Purchase Completed",
                                                    iMessageBox.Buttons.OK);

                            PurchasesNotified[pd.PurchaseToken] = pd;
                        }

                        //  remove item from PurchasesApplied since it has been notified at this point, let the cached version unload.
                        if (PurchasesApplied.ContainsKey(pd.PurchaseToken))
                        {
                            PurchasesApplied.Remove(pd.PurchaseToken);
                        }
                    }

                    return;     //  done for success
                }

                //  otherwise, check out why it did not complete or if it is already pending / passed by.
                if (pd.IsPaymentPending)
                {
                    // A pending purchase that the store no longer lists is treated as cancelled
                    // and removed from the queue.
                    if (pd.IsMissingFromStore)
                    {
                        iMessageBox.ShowModal(_uiContext,
                                                "It appears that your purchase of '" + pd.Option.DisplayName + "' for " + pd.Option.Price.DisplayValue + " was cancelled (not paid for).\n\n"
                                                + "If you believe this is incorrect and you can provide evidence to us that you paid for this purchase, please contact the Skyline Avionics"
                                                + " help desk via the efbsupport.example website support links.",
                                                "Purchase Cancelled");

                        //  this purchase record is not valid - remove it from record
                        License.Instance.User.RemoveUnconsumedPurchase(pd);

                        return;
                    }

                    //  initial 5 secs are blocking
                    if (autoRetriesOnPending > 0)
                    {
                        PurchaseLog.Warn("Waiting on Pending Purchase, Retries remaining: {0}", autoRetriesOnPending);
                        Platform.Instance.ExecuteLongAction("Waiting for Pending Purchase to complete...",
                            delegate()
                            {
                                //  give it 5 secs
                                Utilities.ThreadSleep(5000);
                                RetryPendingPurchase(option, pd, failureMsg, autoRetriesOnPending);
                            }
                        );
                        return;
                    }

                    PurchaseLog.UploadBuffer("PENDING: " + pd.ShortDescription + "\nReceipt: " + pd.Receipt);
                    _HandlePaymentPending(option, pd, failureMsg);
                    return;
                }

                if (pd.IsPaymentComplete)
                {
                    //  then we are only lacking application
                    License.Instance.SaveOnDevice();

                    // Missing records that were never acknowledged are logged quietly without a
                    // dialog.
                    if (pd.ShouldWarnUserOfFailedInstall)
                    {
                        string failMsg = pd.WasAcknowledged ? "have failed to install your subscription" : "be having issues with Acknowledging the Store for your subscription";

                        PurchaseLog.UploadBuffer("FAILED-APPLY: " + failureMsg + ", " + pd.WasAcknowledged + ", " + pd.ShortDescription + "\nReceipt: " + pd.Receipt);
                        
                        iMessageBox.HighlightButtonIndex = 2; // no apply code work-around
                        if (iMessageBox.ShowModal(_uiContext,
                                                "iFly appears to " + failMsg + " '" + pd.Option.DisplayName + "' at this time.  Please tap 'Restart iFly' below to restart and "
                                                + " retry.\n\nIf this failure persists, please contact the Skyline Avionics help desk via the efbsupport.example website support links."
                                                + "\n\nReason: " + failureMsg,
                                                "Purchased Item - Failed to Install",

                                                iMessageBox.Buttons.YesNo, "Restart iFly", "Close") == iDialogResult.Yes)
                        {
                            //  ok, let's restart
                            Platform.Instance.ExitApplication();
                        }

                        //  delay this error message, so that we can finish future purchase(s) first
                        pd.EarliestTimeToShowNextErrorMessage = Time.ApplicationTime + Time.FromSeconds(5);
                    }
                    else
                    {
                        PurchaseLog.UploadBuffer("FAILED-APPLY-MISSING: " + failureMsg + ", " + pd.ShortDescription + "\nReceipt: " + pd.Receipt);
                    }

                    return;
                }

                //  something failed that wasn't applied, or any state we know of.
                PurchaseLog.UploadBuffer("FAILED-UNKNOWN: " + pd.ShortDescription + "\nReceipt: " + pd.Receipt);

                iMessageBox.HighlightButtonIndex = 2; // no apply code work-around
                if (iMessageBox.ShowModal(_uiContext,
                                        "iFly purchasing process appears to be having an issue with '" + pd.Option.DisplayName + "' at this time."
                                        + "  If you believe you have completed your purchase, but it is failing to install, please tap 'Restart iFly' to restart and "
                                        + "try again." 
                                        + "  \n\nIf this problem persists after retrying, please contact the Skyline Avionics help desk,"
                                        + " reachable via the efbsupport.example website support links.\n\nReason: " + failureMsg,
                                        "Purchased Item - Encountered Issue",

                                        iMessageBox.Buttons.YesNo, "Restart iFly", "Close") == iDialogResult.Yes)
                {
                    //  ok, let's restart
                    Platform.Instance.ExitApplication();
                }
            }


            private void _HandlePaymentPending(PurchaseOption option, PurchaseData pd, string failureMsg)
            {
                if (pd.IsMissingFromStore)
                {   //  this probably means the user stopped the Pending purchase?  I'm not sure...
                    return;
                }

                //  don't keep nagging if user said no to the last status check...
                if (pd == s_DoNotCheckStatusForThisPurchase)
                {   //  we asked previously if the user wants us to check on this purchase again, they said no, don't nag.
                    return;
                }

                iMessageBox.HighlightButtonIndex = 2; // no apply code work-around
                string reason = string.IsNullOrEmpty(failureMsg) ? "" : "\n\nReason: " + failureMsg;
                if (iMessageBox.ShowModal(_uiContext,
                                        "Your " + option.Price.DisplayValue + " purchase has been started, but the payment is still pending.  Tap 'Check Status'"
                                        + " below to see if the payment is now complete.  Until this payment is completed, iFly will continue to check this status"
                                        + " each time your restart iFly while connected to the interent, and also each time you open this 'My Account' page."
                                        + "\n\nItem: " + option.GetFullName(true) + reason,
                                        "Purchase - Pending Payment",

                                        iMessageBox.Buttons.YesNo, "Check Status", "Close") == iDialogResult.Yes)
                {
                    // A manual check allows up to three retries. Each retry decrements the count
                    // before calling HandlePurchaseCompleted.
                    RetryPendingPurchase(option, pd, failureMsg, 3);
                    return;
                }
                else
                {
                    s_DoNotCheckStatusForThisPurchase = pd;
                }
            }


            public void RetryPendingPurchase(PurchaseOption option, PurchaseData pd, string failureMsg, int retriesLeft)
            {
                PurchaseLog.Warn("RetryPendingPurchase() now: {0}, {1}", retriesLeft, pd.ShortDescription);
                retriesLeft--;

                // Re-syncs with the store first so the pending purchase's payment state and
                // validation time are current before applying.
                AppStore.UpdateUnconsumedPurchases(License.Instance.User);

                ApplyPurchase(pd);

                HandlePurchaseCompleted(option, pd, failureMsg, retriesLeft);
            }

        }  //  class PurchaseHandler

        /// <summary>
        /// Each of these flags is a compile-time const set to false. Code guarded by them is
        /// removed at compile time.
        /// </summary>
        public static class TEST
        {

            public const bool DF_QueryPurchases         = false;
            public const bool DF_ServerApproval         = false;
            public const bool DF_Purchase               = false;
            public const bool DF_Acknowledge            = false;
            public const bool DF_ApplyLocal             = false;
            public const bool DF_ApplyServer            = false;
            public const bool DF_Consume                = false;
            public const bool DF_UploadBuffer           = false;
            public const bool DF_ConnectService         = false;
            public const bool DF_ProductQuery           = false;
            public const bool DF_ExpireMissingPurchases = false;
            public const bool DF_ExpireAllPurchases     = false;
            public const bool DF_CorruptLicense         = false;


            public static void LoadTestState()
            {
            }
        }
    }   //  class AppStore
}
