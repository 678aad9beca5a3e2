/*
 * Static application logger: each severity's entry point funnels through HandleLogMessage, which
 * caps per-thread nesting and serializes all threads. _HandleLogMessage formats the text and holds
 * it in memory until Initialize has run; after that it passes the text to IsLogAccepted, which
 * filters, annotates and writes it. WriteLineToLogFile collapses repeated lines, and
 * _WriteLineToLogFile appends to a timestamped file and to the in-memory LogBuffer, flushing on
 * warnings or on a two-second schedule that Update drives. Initialize must run once to create the
 * file and replay queued startup messages with their original timestamps, and OnShutdown closes
 * the file. Around this core sit rate-limited variants, performance timers, debug-line lists,
 * thread and object numbering helpers, and a separate exceptions log that rotates by size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using lorriRo;
using lorriRo.Licensing;
using lorriRo.Adsb;
using System.Runtime.CompilerServices;
using lorriRo.Application;

namespace lorriRo
{
    public class Log
    {
        /// <summary>
        /// Checked first in HandleLogMessage and Initialize. When true, every message is dropped
        /// and no log file is created.
        /// </summary>
        public readonly static bool DisableAllLogging = false;

        /// <summary>
        /// When set, HandleLogMessage forces isEnabled to true for every message. That flag is only
        /// carried into messages queued before initialization.
        /// </summary>
        public static bool EnableAllDebugMessages = false;

        /// <summary>
        /// Lower values are more severe, so tests such as level &lt;= LogLevel.Error mean Error or
        /// Critical, and level &gt;= LogLevel.Info means Info, Debug or Verbose.
        /// </summary>
        public enum LogLevel
        {
            Critical = 0,
            Error,
            Warning,
            Info,
            Debug,
            Verbose
        } // LogLevels

        public delegate void LogMessageHandler(string message);

        /// <summary>
        /// Threshold applied by IsLogAccepted: a message whose level is numerically greater (less
        /// severe) is counted as rejected and not written.
        /// </summary>
        public static LogLevel Verbosity = LogLevel.Info;

        public static LogLevel ConsoleVerbosity = LogLevel.Info;

        public static bool ConsoleReceivesAllEnabled = false;

        /// <summary>
        /// Lets Info, Debug and Verbose calls pass their own early gate even when Verbosity is
        /// lower. IsLogAccepted still compares against Verbosity alone, so after initialization
        /// such messages are counted as rejected unless Verbosity also allows them.
        /// </summary>
        public static LogLevel ForceVerbosity = LogLevel.Info;

        /// <summary>
        /// Incremented under s_Lock each time IsLogAccepted returns false.
        /// </summary>
        public static int LogMessagesRejected = 0;

        /// <summary>
        /// Guards the startup queue, the file writer and the duplicate-line state. C# locks are
        /// re-entrant, so nested calls on the same thread do not deadlock here.
        /// </summary>
        private static object s_Lock = new object();

        /// <summary>
        /// Latches true the first time an Error-level message carries an OutOfMemoryException
        /// argument, so the out-of-memory dialogs are scheduled at most once.
        /// </summary>
        public static bool EncounteredOutOfMemoryException { get; private set; }

        /// <summary>
        /// Only read in this file: when it is non-null during out-of-memory handling, its text is
        /// shown in the corrupted-data dialog.
        /// </summary>
        public static string EncounteredOverflowException = null;
        
        /// <summary>
        /// Snapshot of a message taken before the log file exists. It keeps the application time at
        /// the moment of logging, so the replay in Initialize can stamp the line with that time
        /// instead of the replay time.
        /// </summary>
        public struct LogMessage
        {
            public LogMessage(LogLevel level, bool isEnabled, string message)
                : this(level, message)
            {
                // Error and Critical messages are always marked enabled, whatever the caller
                // passed.
                this.IsEnabled = isEnabled || level <= LogLevel.Error;
            }

            public LogMessage(LogLevel level, string message)
            {
                // Refreshes the shared application clock before reading it, so the captured time
                // is current rather than the value left by the last update.
                Time.UpdateApplicationTime();
                this.Time = Time.ApplicationTime;
                this.LogLevel = level;
                this.Message = message;
                this.IsEnabled = true;
            }
            public Time Time;
            public LogLevel LogLevel;
            public string Message;
            public bool IsEnabled;
        } // LogMessage
        /// <summary>
        /// Per-thread nesting depth of HandleLogMessage. An entry exists only while that thread is
        /// inside a logging call and is removed when the depth returns to zero.
        /// </summary>
        private static Dictionary<Thread, int> _threadsLogging = new Dictionary<Thread, int>();
        public static event Action<LogMessage> MessageLogged;

        protected static LogMessageHandler DebugMessageHandler;
        protected static LogMessageHandler InfoMessageHandler;
        protected static LogMessageHandler WarningMessageHandler;
        protected static LogMessageHandler ErrorMessageHandler;
        protected static LogMessageHandler BreakMessageHandler;

        /// <summary>
        /// Common entry point for every severity. Because the lock on _threadsLogging is held for
        /// the whole call, including formatting and file writing, logging from all threads is
        /// serialized here.
        /// </summary>
        private static void HandleLogMessage(LogMessageHandler handler, bool isEnabled, LogLevel level, string formattedMessageWithArgs, params object[] args)
        {
            if (DisableAllLogging)
                return;

            // This only changes the flag stored with queued startup messages; it does not bypass
            // the Verbosity check.
            if (EnableAllDebugMessages)
                isEnabled = true;

            Thread currentThread = Thread.CurrentThread;
            lock (_threadsLogging)
            {
                int logInstance;
                // The lock is re-entrant, so a log call made while this thread is already logging
                // arrives here with a depth of 1 or more. Depths 1 to 3 are allowed; at a stored
                // depth of 3 the call is cut short.
                if (_threadsLogging.TryGetValue(currentThread, out logInstance) && logInstance >= 3)
                {
                    // Passing null args sends this call down the branch in _HandleLogMessage that
                    // substitutes the "<BREAK>" text, and it also skips the out-of-memory scan.
                    // The depth counter is not changed on this path.
                    _HandleLogMessage(handler, isEnabled, level, "<LOG-RE-ENTRY!>" + formattedMessageWithArgs, null);
                    return;
                }
                logInstance++;
                _threadsLogging[currentThread] = logInstance;

                try
                {
                    _HandleLogMessage(handler, isEnabled, level, formattedMessageWithArgs, args);
                }
                finally
                {
                    // The finally block restores the depth even when formatting or writing throws,
                    // so a failed call does not leave the thread stuck near the nesting limit.
                    logInstance--;
                    if (logInstance <= 0)
                    {
                        _threadsLogging.Remove(currentThread);
                    }
                    else
                    {
                        _threadsLogging[currentThread] = logInstance;
                    }
                }
            } // lock threadsLogging
        } // HandleLogMessage()

        /// <summary>
        /// Receives the handler parameter but never uses it; all output goes through IsLogAccepted.
        /// It returns early while the log is uninitialized, so the out-of-memory check runs only
        /// after Initialize.
        /// </summary>
        private static void _HandleLogMessage(LogMessageHandler handler, bool isEnabled, LogLevel level, string formattedMessageWithArgs, params object[] args)
        {
            // A null format string or a null args array yields the fixed "<BREAK>" text, which is
            // how Break() with no message is rendered.
            string formattedMessage = formattedMessageWithArgs != null && args != null ? GetFormattedMessage(formattedMessageWithArgs, args) : "<BREAK>";

            // Only Info, Debug and Verbose text is cut: a 500-character Info line keeps its first
            // 420 characters, while Warning, Error and Critical lines keep their full length at
            // this stage.
            const int MAX_MSG = 420;
            if (formattedMessage.Length > MAX_MSG && level >= LogLevel.Info)
                formattedMessage = formattedMessage.Substring(0, MAX_MSG);

            bool pushToConsole = ConsoleReceivesAllEnabled || ConsoleVerbosity >= level;

            lock (s_Lock)
            {
                // Before Initialize, messages are queued with their capture time. At most
                // StartupMessageQueueSize (70 by default) are kept and later ones are silently
                // dropped. The list is created lazily on the first early message.
                if (!IsInitialized)
                {
                    // do later.
                    if (s_MessagesAtStartup == null)
                        s_MessagesAtStartup = new List<LogMessage>(StartupMessageQueueSize);
                    if (s_MessagesAtStartup.Count < StartupMessageQueueSize)
                        s_MessagesAtStartup.Add(new LogMessage(level, isEnabled, formattedMessage));
                    return;
                }

                // Despite its name, IsLogAccepted also performs the write when it accepts; the
                // message may come back modified by its ref parameter.
                if (!IsLogAccepted(level, ref formattedMessage))
                {
                    LogMessagesRejected++;
                }
            } // lock s_Lock

            // Scans the arguments of Error-level calls for an OutOfMemoryException. Critical calls
            // are not scanned because their level differs.
            if (level == LogLevel.Error && EncounteredOutOfMemoryException == false && args != null)
            {
                // The re-entry path passes null args, so it is skipped by the check above.
                foreach (object arg in args)
                {
                    if (arg is OutOfMemoryException)
                    {
                        EncounteredOutOfMemoryException = true;
                        if (EncounteredOverflowException != null)
                            iMessageBox.ShowModal(null, "It appears that you may have one or more corrupted data files, which are causing an Out-of-Memory issue.\n\nPlease update iFly data and force a Database refresh, to correct this problem.  If the issue recurs after that, it is possible that your SD Card is becoming faulty.\n\n(Corrupted File: " + EncounteredOverflowException + ")", "Corrupted Data File");

                        // The dialogs are deferred to the next platform tick rather than shown
                        // inside the logging call. The user is offered a bug-report dialog whose
                        // subject depends on LargeDownloadAttempted, then sees a notice before the
                        // application restarts.
                        Platform.Instance.ExecuteOnNextTick(delegate
                        {
                            if (iMessageBox.ShowModal(null, "iFly encountered an Out-of-Memory Exception, which usually leads to additional failures until iFly is restarted.\n\nWill you please send MelleNor a bug report?", "Out Of Memory Error", iMessageBox.Buttons.YesNo, "Send Bug Report", "No Thanks") == iDialogResult.Yes)
                            {
                                string subject = LargeDownloadAttempted ? "Out of Memory after Large Download: " : "Out of Memory Exception encountered: ";
                                UI.Instance.SendBugReport(subject + Time.ApplicationTime.ToString());
                            }

                            iMessageBox.ShowModal(null, "iFly will now Shutdown to alleviate this memory issue.  We apologize for the inconvenience.", "Shutting Down - Out Of Memory");

                            Platform.Instance.RestartApplication();
                        });
                        // One matching argument is enough; the remaining arguments are not
                        // examined.
                        return;
                    }
                } // for

            } // if Error
        } // HandleLogMessage()

        /// <summary>
        /// Writes one Info line and then forces the stream to disk at once instead of waiting for
        /// the two-second auto-flush.
        /// </summary>
        public static void InfoFlush(string formattedMessageWithArgs, params object[] args)
        {
            Log.Info(formattedMessageWithArgs, args);
            Log.Flush();
        }

        public static void Info(string formattedMessageWithArgs, params object[] args)
        {
            Info(true, formattedMessageWithArgs, args);
        }

        public static void Info(bool isEnabled, string formattedMessageWithArgs, params object[] args)
        {
            // Early exit that skips formatting when neither threshold would allow Info. It avoids
            // the cost of the call but is not the final filter.
            if ((Verbosity < LogLevel.Info) && (ForceVerbosity < LogLevel.Info))
                return;

            HandleLogMessage(InfoMessageHandler, isEnabled, LogLevel.Info, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Occurrence counts keyed by the unformatted format string, so calls with different
        /// arguments but the same template share a count. The dictionary is locked around each
        /// update.
        /// </summary>
        private static Dictionary<string, int> _uniqueWarnings = new Dictionary<string, int>();

        /// <summary>
        /// Same keying and locking scheme as _uniqueWarnings, used by ErrorLimited.
        /// </summary>
        private static Dictionary<string, int> _uniqueErrors = new Dictionary<string, int>();

        private static HashSet<string> s_CodingErrors = new HashSet<string>();

        /// <summary>
        /// Shared scratch builder for the thread-swap summary in IsLogAccepted. It is cleared
        /// before each use and locked while in use.
        /// </summary>
        private static StringBuilder _logSB = new StringBuilder();

        /// <summary>
        /// Pairs of thread index and application time recorded when logging switches threads.
        /// IsLogAccepted summarizes them and clears the list on every accepted message.
        /// </summary>
        private static List<(int, Time)> s_ThreadChangesSinceLogging = new List<(int, Time)>();

        /// <summary>
        /// Uses a limit of five: the first five occurrences of a template are written, and later
        /// ones follow the thinning rule in _ShouldShowLimitedWarning.
        /// </summary>
        public static void WarnLimited(string formattedMessageWithArgs, params object[] args)
        {
            WarnLimited(5, formattedMessageWithArgs, args);
        }

        public static void WarnLimited(int maxCount, string formattedMessageWithArgs, params object[] args)
        {
            if (_ShouldShowLimitedWarning(formattedMessageWithArgs, maxCount))
                Warn(true, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Counts every call, then decides. Counts up to maxCount pass; after that only multiples
        /// of 100 pass, and beyond 1000 only multiples of 1000. With maxCount 5, counts 6 and 150
        /// are dropped, while 300 and 2000 are shown; 1100 is dropped.
        /// </summary>
        private static bool _ShouldShowLimitedWarning(string formattedMessageWithArgs, int maxCount)
        {
            int count;
            lock (_uniqueWarnings)
            {
                if (_uniqueWarnings.TryGetValue(formattedMessageWithArgs, out count))
                    count++;
                else
                    count = 1;

                _uniqueWarnings[formattedMessageWithArgs] = count;
            }


            if (count > maxCount)
            {
                if ((count % 100) == 0)
                {
                    if (count > 1000 && (count % 1000) != 0)
                        return false;

                    // This assignment only changes the local copy; the caller still logs its own
                    // unmodified template.
                    formattedMessageWithArgs = "=========== '" + count + "' WARNINGS OF SAME TYPE! =============== : " + formattedMessageWithArgs;
                }
                else
                    // ignore the message
                    return false;
            }

            return true;
        } // ShouldShowLimitedWarning()

        private static Dictionary<string, int> _uniqueInfos = new Dictionary<string, int>();

       
        public static void Warn(string formattedMessageWithArgs, params object[] args)
        {
            Warn(true, formattedMessageWithArgs, args);
        }

        public static void Warn(bool isEnabled, string formattedMessageWithArgs, params object[] args)
        {
            HandleLogMessage(WarningMessageHandler, isEnabled, LogLevel.Warning, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Returns true only for the first three occurrences of a template, which are written
        /// normally, with the third prefixed "&lt;#FINAL#&gt;". Afterwards it returns false; counts
        /// 100, 200 and so on up to 1000 are still written with a count prefix, and everything else
        /// is dropped.
        /// </summary>
        public static bool ErrorLimited(string formattedMessageWithArgs, params object[] args)
        {
            const int MAX_TIMES_PER_ERROR = 3;

            int count;
            lock (_uniqueErrors)
            {
                if (_uniqueErrors.TryGetValue(formattedMessageWithArgs, out count))
                    count++;
                else
                    count = 1;

                _uniqueErrors[formattedMessageWithArgs] = count;
            }

            if (count > MAX_TIMES_PER_ERROR)
            {
                if (count <= 1000 && (count % 100) == 0)
                    Error("<<<Count#" + count + ">>>" + formattedMessageWithArgs, args);

                return false;
            } // ignore it

            if (count == MAX_TIMES_PER_ERROR)
                Error("<#FINAL#>" + formattedMessageWithArgs, args);
            else
                Error(formattedMessageWithArgs, args);

            return true;
        }

        /// <summary>
        /// Currently just a rate-limited warning using the default limit of five per template, the
        /// same as CodingWarning.
        /// </summary>
        public static void CodingError(string formattedMessageWithArgs, params object[] args)
        {
            WarnLimited(formattedMessageWithArgs, args);
        }

        public static void CodingWarning(string formattedMessageWithArgs, params object[] args)
        {
            WarnLimited(formattedMessageWithArgs, args);
        }
        
        public static void Error(string formattedMessageWithArgs, params object[] args)
        {
            HandleLogMessage(ErrorMessageHandler, true, LogLevel.Error, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Shares ErrorMessageHandler with Error but carries the Critical level. It is never
        /// truncated and passes any Verbosity setting, because Critical is the lowest value.
        /// </summary>
        public static void Critical(string formattedMessageWithArgs, params object[] args)
        {
            HandleLogMessage(ErrorMessageHandler, true, LogLevel.Critical, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Applies the Verbosity threshold and the inclusion and exclusion substring filters. It
        /// then appends any thread-swap summary, adds the optional prefix, and writes through
        /// WriteLineToLogFile. Every message that gets past the filters returns true.
        /// </summary>
        private static bool IsLogAccepted(LogLevel level, ref string message)
        {
            if (level > Verbosity)
                return false;

            if (InclusionFilter != null && !message.Contains(InclusionFilter))
                return false;

            if (ExclusionFilter != null && message.Contains(ExclusionFilter))
                return false;

            // A summary is added only when at least two thread changes are pending. With four or
            // more, only the count is shown.
            if ( s_ThreadChangesSinceLogging.Count > 1)
            {
                string changes;
                if (s_ThreadChangesSinceLogging.Count > 3)
                    changes = "SwapCount = " + s_ThreadChangesSinceLogging.Count;
                else
                {
                    lock (_logSB)
                    {
                        _logSB.Clear();
                        // Drops the newest recorded change before listing the rest. Each listed
                        // entry is "age in ms#thread index", and at most three are listed before
                        // "...".
                        s_ThreadChangesSinceLogging.RemoveAt(s_ThreadChangesSinceLogging.Count-1); // always the same, and not interesting...
                        long now = Time.ApplicationTime.Milliseconds;
                        int count = 0;
                        foreach (var change in s_ThreadChangesSinceLogging)
                        {
                            if (_logSB.Length > 0)
                                _logSB.Append(", ");
                            // Age is measured from the current application time. For example, a
                            // change recorded at 10,000 ms and listed at 10,250 ms appears as
                            // "250#index".
                            long delta = now - change.Item2.Milliseconds;

                            _logSB.Append(delta);
                            _logSB.Append("#");

                            _logSB.Append(change.Item1);

                            count++;
                            if (count >= 3)
                            {
                                _logSB.Append("...");
                                break;
                            }
                        }

                        changes = "#" + s_ThreadChangesSinceLogging.Count + ": " + _logSB.ToString();
                    } // lock(logSB)
                }
                message = message + "\n   <<ThreadSwaps: " + changes + ">>\n";
            } // if threadChangesSinceLogging.Count
              // The pending changes are cleared on every message that passes the filters, whether
              // or not a summary was added.
              s_ThreadChangesSinceLogging.Clear();
            if (GetLogPrefix != null)
            {
                // The prefix callback is optional and may return null, in which case the message
                // is written without a prefix.
                string informedPrefix = GetLogPrefix();
                if (informedPrefix != null)
                    message = "[ " + informedPrefix + "] - " + message;
                
                WriteLineToLogFile(level, message);
            }
            else
                WriteLineToLogFile(level, message);
            return true;
        } // IsLogAccepted()
        
        /// <summary>
        /// Prepends a thread tag when the calling thread differs from the previous logging thread,
        /// provided the application exists and is not shutting down. With no args the template is
        /// used verbatim, so braces in replayed or literal text are never reinterpreted.
        /// </summary>
        private static string GetFormattedMessage(string formattedMessageWithArgs, params object[] args)
        {
            string threadRef = "";
            Thread currentThread = Thread.CurrentThread;
            if (currentThread != s_LastThread && CurrentState.App != null && !CurrentState.App.IsShuttingDown)
            {
                int threadIndex = GetThreadIndex(currentThread);
                // Entries are added only once more than 12 are already pending, so the swap
                // history never grows from an empty list through this call.
                if (s_ThreadChangesSinceLogging.Count > 12)
                    s_ThreadChangesSinceLogging.Add((threadIndex, Time.ApplicationTime));

                threadRef = "<<Thread#" + threadIndex.ToString() + ":" + currentThread.Name + ">>";
            }
            // Updated on every call, including calls during shutdown, so the next tag compares
            // against the thread that logged most recently.
            s_LastThread = currentThread;
            try
            {
                string message;
                if (args == null || args.Length == 0)
                    message = threadRef + formattedMessageWithArgs;
                else
                    message = threadRef + string.Format(formattedMessageWithArgs, args);

                return message;
            }
            catch (Exception ex)
            {
                // A bad template, such as "{1}" with a single argument, does not throw to the
                // caller. The text records the error message, the raw template, the argument count
                // and the full exception.
                return threadRef + "<formatError='" + ex.Message + "'> " + formattedMessageWithArgs + "[" + args.Length + "]" + Environment.NewLine + ex.ToString();
            }
        } // GetFormattedMessage()

        /// <summary>
        /// Compiled in only for DEBUG builds. It keeps the newest 400 lines, newest first, in _LOG
        /// and also mirrors each line to the application's message control.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LOG(string fmtMsg, params object[] args)
        {
            lock (_LOG)
            {
                const int MAX_LOGS = 400;

                string thredName = Thread.CurrentThread.Name;
                // The thread name is appended only when it differs from the name seen on the
                // previous call, so consecutive lines from one thread stay short.
                string threadRef = thredName == s_LastLOGThreadNAME ? "" : (" <<" + thredName + ">>");
                s_LastLOGThreadNAME = thredName;
                // Each line starts with the time elapsed since the previous LOG call, not the
                // absolute time.
                Time elapsed = Time.ApplicationTime - s_LastLOGTime;
                s_LastLOGTime = Time.ApplicationTime;
                var message = elapsed + "-:" + String.Format(fmtMsg, args) + threadRef;
                _LOG.Insert(0, message);

                // Because new lines go to index 0, removing at index MAX_LOGS discards the oldest
                // line.
                while (_LOG.Count > MAX_LOGS)
                    _LOG.RemoveAt(MAX_LOGS);
                CurrentState.App.MessageControl.AddMessage(3, "LOG: " + message);
            }
        } // LOG()

        public static List<string> _LOG = new List<string>();
        private static string s_LastLOGThreadNAME;
        private static Time s_LastLOGTime;

        /// <summary>
        /// Does nothing unless DebugLinesEnabled is set. Otherwise it prefixes each line with the
        /// milliseconds since the previous call, using Environment.TickCount differences, which
        /// stay correct across tick wrap-around in int arithmetic.
        /// </summary>
        public static void AddDebugLine(string text)
        {
            if (!DebugLinesEnabled)
                return;

            int now = Environment.TickCount;
            int delta = now - _ticksOfLastDebugLine;
            _ticksOfLastDebugLine = now;
            DebugLines.Add("[" + delta + "] " + text);
        }

        /// <summary>
        /// Pads DebugLines with empty strings up to the requested index, then keeps a per-slot
        /// update counter in front of the text. A slot holding "4:ready" becomes "5:new text".
        /// </summary>
        public static void SetDebugLine(int line, string text)
        {
            while (DebugLines.Count <= line)
                DebugLines.Add("");

            string currentLine = DebugLines[line];
            int newMsgCount = 0;
            if (currentLine.Length > 0)
                newMsgCount = int.Parse(currentLine.Substring(0, currentLine.IndexOf(':')));

            newMsgCount++;
            DebugLines[line] = newMsgCount + ":" + text;
        }

        /// <summary>
        /// One-shot flag shared between code paths. TempIsFlagged reports it and can clear it on
        /// read.
        /// </summary>
        public static void TempSetFlag()
        {
            _tempLogFlag = true;
        }

        public static bool TempIsFlagged(bool clearFlag)
        {
            if (!_tempLogFlag)
                return false;

            if (clearFlag)
                _tempLogFlag = false;

            return true;
        }

        /// <summary>
        /// Keeps newest entries first with the milliseconds since the previous TempLog call. Once
        /// more than 1000 entries are held, further calls are ignored, and a format failure stores
        /// the raw template instead.
        /// </summary>
        public static void TempLog(string fmtMsg, params object[] args)
        {
            if (_tempLog.Count > 1000)
                return;

            try
            {
                int now = Environment.TickCount;
                int delta = now - _timeLastTempLog;
                _timeLastTempLog = now;
                string message = delta + ": " + String.Format(fmtMsg, args);
                _tempLog.Insert(0, message);
            }
            catch (Exception)
            {
                _tempLog.Insert(0, "TempLog-FormatError: " + fmtMsg);
            }
        } // TempLog()

        public static List<string> DebugLines = new List<string>();

        public static bool DebugLinesEnabled = false;
        private static int _ticksOfLastDebugLine = Environment.TickCount;

        /// <summary>
        /// Optional callback, assigned by a subclass, whose non-null result is bracketed in front
        /// of every accepted message.
        /// </summary>
        protected static Func<string> GetLogPrefix;
        /// <summary>
        /// Total characters allowed into LogBuffer by _WriteLineToLogFile. The builder is pre-sized
        /// slightly above this value.
        /// </summary>
        private const int LogBufferCapacity = 70000;
        private static int s_LogBufferSize = 0;
        /// <summary>
        /// In-memory copy of recent log text. Before the file exists it collects lines (capped at
        /// 40000 characters), and afterwards it receives trimmed copies of written lines up to
        /// LogBufferCapacity.
        /// </summary>
        public static StringBuilder LogBuffer = new StringBuilder(LogBufferCapacity + 100);

        private static List<string> _tempLog = new List<string>();
        private static int _timeLastTempLog = Environment.TickCount;
        private static bool _tempLogFlag;


        public static bool AlwaysFlush = false;
        /// <summary>
        /// While the application time is before this value, every written line flushes immediately;
        /// EnableAlwaysFlush sets it.
        /// </summary>
        public static Time AlwaysFlushUntilTime;
        
        public static bool IsRunningInWebPlayer = false;

        /// <summary>
        /// Remains -1 unless Initialize finds queued startup messages, in which case it holds how
        /// many were replayed.
        /// </summary>
        public static int EarlyMessageCount = -1;
        
        /// <summary>
        /// Set only during the startup replay so that TimeNow, and therefore the line timestamps,
        /// show each message's original capture time.
        /// </summary>
        public static Time? MockTime = null;

        public static string LogFolderPath;
        public static DateTime ReleaseDate;
        /// <summary>
        /// Upper bound used by IsClockWrong, set from the version file to the release date plus 40
        /// years. It stays DateTime.MaxValue if that date cannot be read.
        /// </summary>
        public static DateTime MaxUtcTime = DateTime.MaxValue;
        public static string SoftwareVersion = "";
        private static List<LogMessage> s_MessagesAtStartup;

        public static int StartupMessageQueueSize = 70;

        public static bool LargeDownloadAttempted = false;

        public static string LogFileName;
        
        private static System.IO.StreamWriter s_LogWriter = null;
        private static int s_StartTicks = 0;

        public static bool IsUnityAccessible = false;
        private static string InclusionFilter = null;
        private static string ExclusionFilter = null;






        /// <summary>
        /// Turns on immediate flushing for the given number of seconds of application time,
        /// starting now.
        /// </summary>
        public static void EnableAlwaysFlush(int seconds)
        {
            Log.AlwaysFlushUntilTime = Time.ApplicationTime + Time.FromSeconds(seconds);
        }



        // =========================================================
        // Performance Evaluation
        // =========================================================

        private static Dictionary<string, PerfEntry> s_PerfEvents = new Dictionary<string, PerfEntry>();


        #region File Flushing Control
        // --------------------------
        // File-Flushing
        // --------------------------




        private static LogLevel s_LastLogLevelWrittenToLogFile = LogLevel.Critical;
        /// <summary>
        /// Starts as a placeholder so that the first real message can never be treated as a
        /// duplicate.
        /// </summary>
        private static string s_LastMessageWrittenToLogFile = "_bogus_message_";
        private static string s_DuplicateMessageFirstTimeStamp = "[bogus_time]";
        /// <summary>
        /// Number of identical lines held back since the last distinct write. WriteLineToLogFile
        /// resets it after reporting them.
        /// </summary>
        private static int s_DuplicateLines = 0;
        private static int s_TimeToReportDuplicateLines = 0;

        /// <summary>
        /// Cap, in characters of message text, on what this process writes to the file. Info and
        /// less severe levels get twice this value (600000 by default), and the cap is ignored
        /// while ADS-B playback is active.
        /// </summary>
        public static int MaxBytesNormal = 300000;
        private static int s_BytesWritten = 0;
        private static int s_TickCount = 0;
        private static int s_TickCountMinutes = 0;
        /// <summary>
        /// Next application time at which a heartbeat line may be written. Every normal write
        /// pushes it out by TickInterval.
        /// </summary>
        private static Time s_TimeForNextTick = default;
        public static Time TickInterval;

        private static int s_ExceptionsOnWriteConsole = 0;

        private static bool s_LogsWrittenSinceLastFlush = false;

        private static Time s_TimeForNextAutoFlush;

        #endregion File Flushing Control


        private static Dictionary<Thread, int> s_ThreadLookup = new Dictionary<Thread, int>();
        private static List<Thread> s_Threads = new List<Thread>();
        private static Thread s_LastThread;

        #region Debug
        // --------------------------
        // DEBUG
        // --------------------------
        private static int s_NextDebugHandle = -1;
        private static Dictionary<object, int> s_DebugHandles = new Dictionary<object, int>(256);
        public static bool IsServerMode = false;
        public static LogLevel ServerLogLevel = LogLevel.Warning;
        public static string ServerAppName;

        #endregion Debug




        /// <summary>
        /// Sorts oldest first by last-write ticks, so the front of a sorted list holds the files to
        /// delete first.
        /// </summary>
        private struct FileEntry : IComparable<FileEntry>
        {
            public long Ticks;
            public string Filename;


            public override string ToString()
            {
                return "File '" + Filename + "'[" + Time.CreateDateTime(Ticks, "Log.FileEntry.ToString") + "]";
            }

            public int CompareTo(FileEntry other)
            {
                if (other.Ticks > Ticks)
                    return -1;
                if (other.Ticks < Ticks)
                    return 1;

                return 0;
            }
        } // FileEntry

        /// <summary>
        /// Runs only on the main thread. It closes the current file, renames it to a fresh
        /// timestamped name, deletes any existing file with that name first, and reopens it in
        /// append mode. The warning logged beforehand therefore ends up inside the renamed file.
        /// </summary>
        public static void ChangeFileName()
        {
            if (!CurrentState.IsMainThread)
                return;

            string newName = LogFolderPath + GetTimeStampedFilename("log", Time.Now);

            Log.Warn("Log.ChangeFileName(): '{0}' to '{1}'", LogFileName, newName);

            lock (s_Lock)
                try
                {
                    IsFileWritingAllowed = false;
                    if (System.IO.File.Exists(newName))
                        System.IO.File.Delete(newName);
                    s_LogWriter.Flush();
                    s_LogWriter.Close();
                    System.IO.File.Move(LogFileName, newName);

                    LogFileName = newName;
                    s_LogWriter = (new System.IO.StreamWriter(newName, true));
                    s_LogWriter.NewLine = "\r\n";
                    s_LogWriter.WriteLine(">>>>> Log.ChangeFileName(): Success! <<<<<");
                    s_LogWriter.Flush();
                    IsFileWritingAllowed = true;
                }
                catch
                {
                    // On any failure the writer is dropped, so later lines fall back to the
                    // in-memory LogBuffer path in WriteLineToLogFile.
                    IsFileWritingAllowed = false;
                    s_LogWriter = null;
                }
        } // ChangeFileName()

        /// <summary>
        /// Builds "prefix_year_MM_DD-hh.mm.ss.txt" with two-digit zero padding for every field
        /// except the year, so names sort chronologically within a year; month 3 appears as "03".
        /// </summary>
        public static string GetTimeStampedFilename(string prefix, DateTime time)
        {
            return prefix + "_" + time.Year + "_" + time.Month.ToString("00") + "_" + time.Day.ToString("00") + "-" + time.Hour.ToString("00") + "." + time.Minute.ToString("00") + "." + time.Second.ToString("00") + ".txt";
        }

        /// <summary>
        /// Must be called once. This first Info line is logged before IsInitialized is set, so it
        /// goes into the startup queue and is replayed with everything else.
        /// </summary>
        public static void Initialize()
        {
            if (IsInitialized)
            {
                Log.Warn("Log.OnInitialized() - Attempted Initialization more than once.");
                return;
            }

            Info("Log.Initialize called at: {0}", Time.UtcNow.ToLongTimeString());
            IsInitialized = true;
            // Twelve-second heartbeat interval; with WriteTickToLogFile marking every fifth tick,
            // each marked tick is 5 x 12 = 60 seconds apart, which is why that counter counts
            // minutes.
            TickInterval = Time.FromSeconds(12);

            if (Log.DisableAllLogging)
                return;

            
            _CreateLogFile();

            if (s_MessagesAtStartup != null && s_MessagesAtStartup.Count > 0)
            {
                EarlyMessageCount = s_MessagesAtStartup.Count;

                bool someOneWasEnabled = false;
                foreach (var msg in s_MessagesAtStartup)
                    someOneWasEnabled |= msg.IsEnabled;

                Warn(someOneWasEnabled, "====== START ====== Log.OnInitialized() - called with messages in queue: {0}", s_MessagesAtStartup.Count);

                // Replays each queued message at its original level using its already-formatted
                // text. Debug messages are dropped, and any other level not listed, such as
                // Critical or Verbose, is replayed as Error.
                foreach (var msg in s_MessagesAtStartup)
                {
                    // Makes GetTimeStamp report the message's original capture time instead of the
                    // replay time; it is reset to null after the loop.
                    MockTime = msg.Time;
                    switch (msg.LogLevel)
                    {
                        case LogLevel.Info:
                            Info(msg.IsEnabled, msg.Message);
                            break;
                        case LogLevel.Warning:
                            Warn(msg.IsEnabled, msg.Message);
                            break;
                        case LogLevel.Error:
                            Error(msg.Message);
                            break;
                        case LogLevel.Debug:
                            break;

                        default:
                            Error(msg.Message);
                            break;
                    }
                } // for each
                MockTime = null;

                s_MessagesAtStartup.Clear();
                // Setting the list to null rather than only clearing it lets a later re-queue
                // start fresh, although IsInitialized now prevents queuing.
                s_MessagesAtStartup = null;

                Warn(someOneWasEnabled, "======= END ======= Log.OnInitialized() - called with messages in the queue");
                Info("TimeStamp: (UTC)" + Time.UtcNow.ToString() + ", (LOCAL)" + Time.Now.ToString() + " ****************");
            }
        } // Initialize()

        public static string CrashPath
        {
            get
            {
                return LogFolderPath + "CRASH.txt";
            }
        }//CrashPath

        private static void _EliminateExcessLogFiles()
        {
            // Keeps the log folder between 30 and 40 text files: nothing is pruned below 40 files,
            // and once 40 are reached, all but the newest 30 are deleted.
            EliminateExcessLogFiles(LogFolderPath, "*.txt", 40, 30);
        }

        /// <summary>
        /// Does nothing until the folder holds at least maxFileCount matches. For example, with
        /// limits 40 and 30, 45 files including 2 whose names contain "Purchase" give 43
        /// candidates, and the 13 oldest are deleted.
        /// </summary>
        public static void EliminateExcessLogFiles(string folderPath, string filematch, int maxFileCount, int minFileCount)
        {
            const bool skipPurchase = true;
            string[] files = null;

            List<string> deleteCandidates = null;
            try
            {
                files = System.IO.Directory.GetFiles(folderPath, filematch);
                if (files != null && files.Length >= maxFileCount)
                {
                    List<FileEntry> entries = new List<FileEntry>(files.Length);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string file = files[i];

                        /* Do not delete Purchase files, since they are very important... */
                        if (skipPurchase && file.Contains("Purchase"))
                            continue;

                        // Directory.GetFiles normally returns full paths; this retry covers a bare
                        // file name by joining it to the folder path.
                        if (!System.IO.File.Exists(file))
                            file = folderPath + file;

                        if (System.IO.File.Exists(file))
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                            DateTime lastWriteTime = fileInfo.LastWriteTime;
                            FileEntry entry = new FileEntry { Filename = file, Ticks = lastWriteTime.Ticks };
                            entries.Add(entry);
                        }
                    } // for files
                    entries.Sort();

                    // Entries are sorted oldest first, so the first count entries are the oldest
                    // files beyond the newest minFileCount.
                    int count = Math.Max(0, entries.Count - minFileCount);
                    deleteCandidates = new List<string>(count);
                    for (int i = 0; i < count; i++)
                    {
                        FileEntry entry = entries[i];
                        deleteCandidates.Add(entry.Filename);
                    } // for entries
                } // success!
            }
            catch
            {
                if (files != null)
                    deleteCandidates = new List<string>(files);
            }

            try
            {
                if (deleteCandidates != null)
                    for (int i = 0; i < deleteCandidates.Count; i++)
                    {
                        string file = deleteCandidates[i];

                        if (!System.IO.File.Exists(file))
                            file = folderPath + file;

                        if (System.IO.File.Exists(file))
                        {
                            // Each file is deleted independently, so a locked or read-only file
                            // does not stop the remaining deletions.
                            try { System.IO.File.Delete(file); }
                            catch
                            {
                                /* nothing to do... */}
                        }
                    }
            }
            catch
            {
                /* nothing to do */
            }
        } // EliminateExcessLogFiles()


        /// <summary>
        /// Skips file creation entirely in the web player. A second call writes a warning and keeps
        /// the existing writer instead of opening another file.
        /// </summary>
        private static void _CreateLogFile()
        {
            if (IsRunningInWebPlayer)
            {
                IsFileWritingAllowed = false;
                return;
            }

            if (s_LogWriter != null)
            {
                WriteLineToLogFile(LogLevel.Warning, "_CreateLogFile() called more than once");
                return; // we already did this, just ignore it.
            }

            s_StartTicks = Environment.TickCount;

            _CreateLogFile(Time.GetNativeTimeNow());
        }

        public static bool IsClockWrong()
        {
            // Reports a device clock that lies before the day preceding the release date or more
            // than 40 years after it. Until the version file has been read, ReleaseDate keeps its
            // default minimum value, so only the upper bound can trigger.
            return Time.UtcNow < ReleaseDate || Time.UtcNow > MaxUtcTime;
        }

        private static void _CreateLogFile(DateTime timeStamp)
        {
            try
            {
                // Prefers the application's configured log directory and falls back to a "#Logs/"
                // folder under the user directory.
                LogFolderPath = AppLogic.LogDir; // File directory
                if (LogFolderPath == null)
                    LogFolderPath = Constants.UserDir + "#Logs/";

                Utilities.Paths.EnsureDirectoryExists(LogFolderPath);
                // Old files are pruned before the new file is created, so the new file never
                // counts toward the limit.
                _EliminateExcessLogFiles();

                var shortName = System.IO.Path.GetFileName(GetRunningFilename());
                LogFileName = LogFolderPath + Log.GetTimeStampedFilename("log", timeStamp);

                if (System.IO.File.Exists(LogFileName))
                {
                    try
                    {
                        System.IO.File.Delete(LogFileName);
                    }
                    catch
                    {
                        // If an existing file with the same timestamped name cannot be deleted,
                        // the tick count is added to the name to avoid a clash.
                        LogFileName = LogFileName.Replace(".txt", System.Environment.TickCount.ToString() + ".txt");
                    }
                }
                // Opened in overwrite mode, unlike ChangeFileName, which appends to the renamed
                // file.
                s_LogWriter = (new System.IO.StreamWriter(LogFileName, false));
                s_LogWriter.NewLine = "\r\n";


                string version = null, line;
                System.IO.TextReader reader = null;
                try
                {
                    reader = System.IO.File.OpenText(Constants.SoftwareVersionFilePath);
                    // Skips blank lines to find the version. If the file ends first, ReadLine
                    // returns null and Trim throws, which the outer catch turns into "ERR".
                    do { version = reader.ReadLine(); }
                    while (string.IsNullOrEmpty(version.Trim()));
                    // OK, second line should be the release date...
                    try
                    {
                        line = reader.ReadLine();
                        // Expects the release date as month/day/year separated by '/'. A two-digit
                        // year has 2000 added, and the stored date is one day earlier than the
                        // parsed one.
                        string[] words = line.Split('/');
                        if (words.Length == 3)
                        {
                            int year = int.Parse(words[2]);
                            if (year < 2000)
                                year = year + 2000;
                            var month = int.Parse(words[0]);
                            var day = int.Parse(words[1]);
                            ReleaseDate = new DateTime(year, month, day);
                            ReleaseDate = ReleaseDate.Subtract(TimeSpan.FromDays(1));
                            
                            MaxUtcTime = ReleaseDate;
                            MaxUtcTime = MaxUtcTime.AddYears(40);
                        } // success
                        else
                            Warn("Failed to parse Release Date from version file: {0}", line);
                    }
                    catch (Exception badRead)
                    {
                        Warn("Failure to read Release Date from version file: {0}", badRead);
                    }
                }
                catch (Exception)
                {
                    version = "ERR";
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }

                SoftwareVersion = version;
                s_LogWriter.WriteLine("iFly - Application Debug Log, App Rev: " + version);
                s_LogWriter.Flush();
                IsFileWritingAllowed = true;
        #pragma warning disable CA1031 // Do not catch general exception types
            }
            catch
            {
                IsFileWritingAllowed = false;
                s_LogWriter = null;



        #pragma warning restore CA1031 // Do not catch general exception types

            }
            // When file creation fails, the queued startup messages are copied into LogBuffer and
            // the queue is cleared, leaving the in-memory buffer as the only record.
            if (s_LogWriter == null)
            {
                LogBuffer.AppendLine("Failed to create Logfile: " + LogFolderPath);
                foreach (var msg in s_MessagesAtStartup)
                {
                    LogBuffer.AppendLine(msg.Message);
                }
                s_MessagesAtStartup.Clear();
            }
        } // CreateLogFile()

        public static bool IsInitialized { get; private set; }
        
        public static bool IsFileWritingAllowed { get; private set; }

        /// <summary>
        /// After this, s_LogWriter is null, so any further lines go only to LogBuffer, within its
        /// 40000-character startup cap.
        /// </summary>
        public static void OnShutdown()
        {
            if (s_LogWriter != null)
            {
                s_LogWriter.WriteLine("[" + Time.ApplicationTime.DisplayString() + "] SHUTTING DOWN LOG");
                s_LogWriter.Flush();
                s_LogWriter.Close();
                s_LogWriter = null;
            }
        } // OnShutdown()







        public static void WriteConsole(string msg, params object[] args)
        {
            // not used at this point.
        }

        #region PerfEvents

        [Conditional("PERF")]
        public static void PerfStart(string evtName)
        {
            try
            {
                PerfEntry ent;
                if (!s_PerfEvents.TryGetValue(evtName, out ent))
                {
                    ent = new PerfEntry(evtName);
                    s_PerfEvents.Add(evtName, ent);
                }
                if (ent.StartTicks != 0)
                {
                    Warn("<PERF>: Event pre-empted: {0}", ent);
                }


                ent.StartTicks = Environment.TickCount;
                ent.LastTicks = ent.StartTicks;
            }
            catch
            {
                // can't log here...?
            }
        } // PerfStart()

        [Conditional("PERF")]
        public static void PerfTick(string evtName, string caption)
        {
        }

        [Conditional("PERF")]
        public static void PerfEnd(string evtName)
        {
            PerfEnd(0, evtName, null);
        }

        [Conditional("PERF")]
        public static void PerfEnd(string evtName, object obj)
        {
            PerfEnd(0, evtName, "{0}", obj);
        }

        [Conditional("PERF")]
        public static void PerfEnd(int minMsec, string evtName)
        {
            PerfEnd(minMsec, evtName, null);
        }

        [Conditional("PERF")]
        public static void PerfEnd(int minMsec, string evtName, object obj)
        {
            PerfEnd(minMsec, evtName, "{0}", obj);
        }

        [Conditional("PERF")]
        public static void PerfEnd(int minMsec, string evtName, string formattedMsg, params object[] args)
        {
            try
            {
                string extraMsg = "";
                if (!string.IsNullOrEmpty(formattedMsg))
                    try
                    {
                        if (args != null && args.Length > 0)
                            extraMsg = " - " + String.Format(formattedMsg, args);
                        else
                            extraMsg = " - " + formattedMsg;
                    }
                    catch
                    {
                        extraMsg = " - <FormatError>" + formattedMsg;
                    }

                PerfEntry ent;
                // StartTicks is zero when no interval is running, which PerfStart sets up and the
                // end of this method restores.
                if (!s_PerfEvents.TryGetValue(evtName, out ent) || ent.StartTicks == 0)
                {
                    Warn("PerfEnd() called before PerfStart: {0}, {1}", evtName, extraMsg);
                }
                else
                {
                    int now = Environment.TickCount;
                    int delta = now - ent.StartTicks;
                    ent.TicksElapsed = delta;
                    ent.CumulativeTicks += delta;

                    const int MAX_NOTIFY = 40;

                    // Chooses the report tier. Intervals over 40 ms that also meet minMsec are
                    // flagged, with stronger labels above 100 ms and 400 ms. Shorter intervals
                    // that meet minMsec get a plain line, and intervals below minMsec are reported
                    // only once the cumulative total reaches MinTickToNotify.
                    if ((delta > MAX_NOTIFY) && (delta >= minMsec))
                    {
#pragma warning disable CA1861 // Avoid constant arrays as arguments
                        if (delta > 100)
                            if (delta > 400)
                                Info("####<PERF-LONGEST!!!!!>:{0}{1}", ent, extraMsg);
                            else
                                Info("#####<PERF-LONGER!!!>:{0}{1}", ent, extraMsg);
                        else
                            Info("###<PERF-LONG>:{0}{1}", ent, extraMsg);

#pragma warning restore CA1861 // Avoid constant arrays as arguments
                    }
                    else if (delta >= minMsec)
                    {
                        Info("<PERF>:{0}{1}", ent, extraMsg);
                    }
                    else if (ent.CumulativeTicks >= ent.MinTickToNotify)
                    {
                        Info("<PERF-CUMULATIVE>:{0}{1}", ent, extraMsg);
                        // Doubling the cumulative threshold spaces out the reports: with the
                        // initial 250 ms threshold, reports come at 250, then 500, then 1000 ms of
                        // accumulated time.
                        ent.MinTickToNotify *= 2;
                    }
                    // The cumulative threshold never falls below the longest single interval seen
                    // so far.
                    if (ent.MinTickToNotify < delta)
                        ent.MinTickToNotify = delta;
                    ent.StartTicks = 0;
                }
            }
            catch (Exception ex)
            {
                Warn("PerfEnd.Exception: {0}, {1}", evtName, ex);
            }
        } // PerfEnd()

        private class PerfEntry
        {
            public string Name;
            public int StartTicks;
            public int LastTicks;
            public int TicksElapsed;
            public int CumulativeTicks;
            public int MinTickToNotify;

            public PerfEntry(string name)
            {
                Name = name;
                StartTicks = 0;
                TicksElapsed = 0;
                CumulativeTicks = 0;
                MinTickToNotify = 250; // do not notify a lot of small times...
            } // ctor()

            public override string ToString()
            {
                return Name + "(" + TicksElapsed + ", " + CumulativeTicks + " msec)";
            }
        } // PerfEvent

        [Conditional("PERF")]
        public static void Perf(string msg, params object[] args)
        {
            Info("<PERF>:" + msg, args);
        }
        #endregion PerfEvents






        #region Assertions
        // =========================================================
        // Debug Helpers
        // =========================================================
        [Conditional("DEBUG")]
        public static void Assert(bool mustBeTrue, string formattedMessageWithArgs = "", params object[] args)
        {
            AssertP(mustBeTrue, formattedMessageWithArgs, args);
        }
        
        /// <summary>
        /// Compiled in every build, unlike Assert. A failed check goes through ErrorLimited, so
        /// each distinct message is written at most three times, then only at every hundredth
        /// occurrence up to 1000.
        /// </summary>
        public static void AssertP(bool mustBeTrue, string formattedMessageWithArgs, params object[] args)
        {
            if (mustBeTrue)
                return;

            Log.ErrorLimited("<Failed Assertion!>" + formattedMessageWithArgs, args);
        } // AssertP();

        [Conditional("DEBUG")]
        public static void AssertNotNull(object mustNotBeNull, string objectName)
        {
            if (mustNotBeNull != null)
                return;

            Log.ErrorLimited("<Failed Not-Null Assertion!>:" + objectName);
        }
        #endregion Assertions





        #region DebugMessages

        [Conditional("DEBUG")]
        public static void Verbose(string formattedMessageWithArgs, params object[] args)
        {
            // Verbose messages are written only when Verbosity itself is Verbose, because
            // IsLogAccepted checks Verbosity alone after initialization.
            if ((Verbosity < LogLevel.Verbose) && (ForceVerbosity < LogLevel.Verbose))
                return;

            HandleLogMessage(DebugMessageHandler, true, LogLevel.Verbose, formattedMessageWithArgs, args);
        }

        [Conditional("DEBUG")]
        public static void Debug(string formattedMessageWithArgs, params object[] args)
        {
        }

        [Conditional("DEBUG")]
        public static void Debug(bool isEnabled, string formattedMessageWithArgs, params object[] args)
        {
            if ((Verbosity < LogLevel.Debug) && (ForceVerbosity < LogLevel.Debug))
                return;

            HandleLogMessage(DebugMessageHandler, isEnabled, LogLevel.Debug, formattedMessageWithArgs, args);
        }

        public static void TempEvent(string formattedMessageWithArgs, params object[] args)
        {
            Event(formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Wraps the template in markers before formatting, so the decorations count toward the
        /// 420-character Info truncation.
        /// </summary>
        public static void MajorEvent(string formattedMessageWithArgs, params object[] args)
        {
            Info(true, "<<<=============== " + formattedMessageWithArgs + " ==================>>>", args);
        }

        public static void Event(string formattedMessageWithArgs, params object[] args)
        {
            Info(true, "<------------------ " + formattedMessageWithArgs + " --------------------->", args);
        }

        [Conditional("WINDOWS")]
        public static void Windows(string formattedMessageWithArgs, params object[] args)
        {
            Info(true, "<WIN>" + formattedMessageWithArgs, args);
        }

        [Conditional("DEBUG")]
        public static void OGL(string formattedMessageWithArgs, params object[] args)
        {
        }

        public static void InfoLimited(string formattedMessageWithArgs, params object[] args)
        {
            InfoLimited(5, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Uses the same thinning rule as warnings, but here the count banner really is prepended
        /// to the logged line, for example at the 200th occurrence of a template.
        /// </summary>
        public static void InfoLimited(int maxCount, string formattedMessageWithArgs, params object[] args)
        {
            int count;
            // Like the warning and error counters, this dictionary is used under a lock.
            lock (_uniqueInfos)
            {
                if (_uniqueInfos.TryGetValue(formattedMessageWithArgs, out count))
                    count++;
                else
                    count = 1;
                _uniqueInfos[formattedMessageWithArgs] = count;
            }

            if (count > maxCount)
            {
                if ((count % 100) == 0)
                {
                    if (count > 1000 && (count % 1000) != 0)
                        return;
                    formattedMessageWithArgs = "=========== '" + count + "' INFOs OF SAME TYPE: =============== : " + formattedMessageWithArgs;
                }
                else
                    // ignore the message
                    return;

            }
            Info(true, formattedMessageWithArgs, args);
        }

        public static void Break()
        {
            Break(null);
        }

        /// <summary>
        /// Logged at Error level through BreakMessageHandler. A null message produces the
        /// "&lt;BREAK&gt;" text.
        /// </summary>
        public static void Break(string formattedMessageWithArgs, params object[] args)
        {
            HandleLogMessage(BreakMessageHandler, true, LogLevel.Error, formattedMessageWithArgs, args);
        }
        #endregion DebugMessages





        #region LogPipeLine

        /// <summary>
        /// Called with s_Lock held from IsLogAccepted. Before the file exists, lines go to
        /// LogBuffer instead; that check runs before appending, so the buffer can slightly exceed
        /// 40000 characters.
        /// </summary>
        private static void WriteLineToLogFile(LogLevel level, string message)
        {
            if (message == null)
                return;

            if (s_LogWriter == null)
            {
                const int MAX_LOG_BUFFER_SIZE = 40000;
                // startup mode!
                if (LogBuffer.Length < MAX_LOG_BUFFER_SIZE)
                    LogBuffer.AppendLine("[" + level.ToString() + "] : " + message);
                return;
            }

            string ts = GetTimeStamp();
            try
            {
                // nullify duplicates!
                if (message == s_LastMessageWrittenToLogFile
                    && level == s_LastLogLevelWrittenToLogFile)
                {
                    if (s_DuplicateLines == 0)
                    {
                        // The first repeat opens a two-second window. Repeats inside it are only
                        // counted, and the count is written out with the next different line or
                        // the first repeat after the window closes.
                        s_TimeToReportDuplicateLines = Environment.TickCount + 2000; // 2-seconds of holding back duplicates...
                    }
                    if (Environment.TickCount < s_TimeToReportDuplicateLines)
                    {
                        s_DuplicateLines++;
                        return; // nothing to do.. buffer duplicates folks!
                    }
                }
                if (s_DuplicateLines > 0)
                {
                    // A single held repeat is written again as is. Several repeats collapse into
                    // one line, such as "<#REPEATS!!=4>" followed by the first occurrence's
                    // timestamp and the message.
                    if (s_DuplicateLines == 1)
                    {
                        _WriteLineToLogFile(s_LastLogLevelWrittenToLogFile, ts, s_LastMessageWrittenToLogFile);
                    }
                    else
                    {
                        string duplicateMessage = "<#REPEATS!!=" + s_DuplicateLines + ">" + s_DuplicateMessageFirstTimeStamp + s_LastMessageWrittenToLogFile;
                        _WriteLineToLogFile(s_LastLogLevelWrittenToLogFile, ts, duplicateMessage);
                    }
                }

                s_DuplicateLines = 0;

                s_LastMessageWrittenToLogFile = message;
                s_LastLogLevelWrittenToLogFile = level;
                // Remembers when this text first appeared, so that a later repeat summary can show
                // the time of the first occurrence.
                s_DuplicateMessageFirstTimeStamp = ts;
                _WriteLineToLogFile(level, ts, message);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                // If writing throws, one more attempt is made with an error marker; a second
                // failure is swallowed so that logging never throws to callers.
                try
                {
                    _WriteLineToLogFile(level, ts, "<WriteLineToLogFile()-ERROR>" + message);
                }
                catch
                {
                }
            }
#pragma warning restore CA1031 // Do not catch general exception types
        } // WriteLineToLogFile()

        /// <summary>
        /// Writes a heartbeat line only when nothing has been logged for a full TickInterval, since
        /// every normal write pushes the next tick out. Every fifth tick shows a running minute
        /// count.
        /// </summary>
        public static void WriteTickToLogFile()
        {
            if (Time.ApplicationTime < s_TimeForNextTick)
                return;

            lock (s_Lock)
            {
                if (s_LogWriter != null)
                {
                    s_TickCount++;
                    if ((s_TickCount % 5) == 0)
                    {
                        s_TickCountMinutes++;
                        s_LogWriter.WriteLine("#=++:" + s_TickCountMinutes);
                    }
                    else
                        s_LogWriter.WriteLine("#=");

                    // Flushes only on the main thread; heartbeats from other threads wait for the
                    // next regular flush.
                    if (CurrentState.IsMainThread)
                        s_LogWriter.Flush();
                    s_TimeForNextTick = Time.ApplicationTime + TickInterval;
                }
            }
        } // WriteTickToLogFile()

        private static void _WriteLineToLogFile(LogLevel level, string timeStamp, string message)
        {
            // The cap is compared before the line is added, so the last accepted line may take the
            // total past the cap. After that, lines of that level group are dropped.
            int maxBytes = Log.MaxBytesNormal;

            if (level >= LogLevel.Info)
            {
                maxBytes = maxBytes * 2;
            }

            if (s_BytesWritten > maxBytes && AdsbDevice.Playback == null)
                return; // already too much, no reason to continue, since we might exceed our space in the log buffer!

            lock (s_Lock)
            {
                if (s_LogWriter != null)
                    lock (s_LogWriter)
                    {
                        s_TimeForNextTick = Time.ApplicationTime + TickInterval;


                        string text = "[" + level.ToString() + "] " + timeStamp + message;
                        // In server mode nothing goes to the file, but the line still counts
                        // toward the character cap and still reaches LogBuffer and the ADS-B
                        // recorder.
                        if ( !IsServerMode )
                        {
                            s_LogWriter.WriteLine(text);
                            if (AppStore.IsPurchaseInProgress)
                                PurchaseLog.OnNonPurchaseLog(level, text);
                        }

                        if (AdsbDevice.IsRawDataLoggingEnabledAndStarted)
                            AdsbDevice.Recorder.AddComment(text);

                        int length = text.Length;
                        // Once the running total would reach LogBufferCapacity, that line is left
                        // out of the in-memory copy. A later, shorter line can still fit.
                        if (s_LogBufferSize + length < LogBufferCapacity) // large, but less than what's allocated for the default startup...
                        {
                            s_LogBufferSize += length;

                            const int MAX_MSG = 700;
                            const int MAX_ERR = 400;

                            // Error and Critical lines keep up to 700 characters in the buffer and
                            // other levels up to 400. A Warning or more severe line containing
                            // "CRC" is always kept whole.
                            int chunkLength = (level <= LogLevel.Error ? MAX_MSG : MAX_ERR);
                            if (length <= chunkLength || (level <= LogLevel.Warning && text.Contains("CRC")))
                                LogBuffer.AppendLine(text);
                            else
                            {
                                LogBuffer.AppendLine(text.Substring(0, chunkLength));
                                LogBuffer.AppendLine();
                            }
                        }

                        s_BytesWritten += text.Length;

                        // Adds a marker line after each Warning ("!!") and each Error or Critical
                        // ("!!!") so they stand out in the file.
                        if (level <= LogLevel.Warning)
                        {
                            if (level <= LogLevel.Error)
                                s_LogWriter.WriteLine("!!!");
                            else
                                s_LogWriter.WriteLine("!!");
                        }

                        // Warnings and worse always flush, as does any line while AlwaysFlush is
                        // on, while the time is still before AlwaysFlushUntilTime, or when the
                        // auto-flush deadline has passed. Otherwise the line is left for Update to
                        // flush.
                        if (level <= LogLevel.Warning || Log.AlwaysFlush || Time.ApplicationTime > s_TimeForNextAutoFlush || Time.ApplicationTime < Log.AlwaysFlushUntilTime)
                            Flush();
                        else
                            s_LogsWrittenSinceLastFlush = true;
                    }
            }
        } // _WriteLineToLogFile

        /// <summary>
        /// Returns the replay time while MockTime is set; otherwise it refreshes and returns the
        /// live application time.
        /// </summary>
        public static Time TimeNow
        {
            get
            {
                if ( MockTime != null)
                    return MockTime.Value;

                Time.UpdateApplicationTime();
                return Time.ApplicationTime;
            }
        }

        /// <summary>
        /// Meant to be polled regularly. It flushes only if something was written without a flush
        /// and the two-second deadline has passed.
        /// </summary>
        public static void Update()
        {
            if (s_LogsWrittenSinceLastFlush && TimeNow > s_TimeForNextAutoFlush)
                Flush();
        }

        /// <summary>
        /// Each flush schedules the next automatic one two seconds later. Errors are swallowed so
        /// that logging never throws.
        /// </summary>
        public static void Flush()
        {            
            try
            {
                if (s_LogWriter != null)
                {
                    s_TimeForNextAutoFlush = Time.ApplicationTime + Time.FromSeconds(2);
                    s_LogWriter.Flush();
                    s_LogsWrittenSinceLastFlush = false;
                }
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                // eat it...
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Only valid after a log file name exists; with a null LogFileName, Path.GetFullPath
        /// throws.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return System.IO.Path.GetFullPath(LogFileName);
            }
        } // FilePath

        #endregion LogPipeLine







        #region Globals

        /// <summary>
        /// Gives each thread a stable number in order of first appearance, starting at 0. The
        /// number is used in thread tags and in the swap history.
        /// </summary>
        public static int GetThreadIndex(Thread thread)
        {
            int index;
            if (!s_ThreadLookup.TryGetValue(thread, out index))
                index = _AddThread(thread);

            return index;
        } // GetThreadIndex()

        public static Thread GetThreadForIndex(int index)
        {
            if (index >= 0 && index < s_Threads.Count)
                return s_Threads[index];

            return null;
        } // GetThreadIndex()

        private static int _AddThread(Thread thread)
        {
            int index = s_Threads.Count;
            s_Threads.Add(thread);
            s_ThreadLookup[thread] = index;
            Utilities.SetCulture(thread);

            // Runs the live-thread audit only at indexes 120, 130, 140 and so on. If more than 40
            // of the known threads are still alive, a rate-limited warning is logged.
            if ((index >= 120) && ((index % 10) == 0))
            { // let's check
              // count the live threads
                int count = 0;

                foreach (var tx in s_Threads)
                    if (tx.IsAlive)
                        count++;

                if (count > 40)
                    CodingError("Way too many Live Threads!: {0}, {1}", count, s_Threads.Count);


            }

            return index;
        } // _AddThread()

        public static string GetPlatformIndicator()
        {
            if (IsUnityAccessible)
                return "";
            else
                return "<Win> ";
        } // GetPlatformIndicator()

        /// <summary>
        /// Above 120000 ms it prints minutes: 185432 ms gives 3 minutes, a 5432 ms remainder, and
        /// "[3:05.432]". Below that it prints seconds only: 7500 ms gives "[07.500 sec]".
        /// </summary>
        public static string GetTimeStamp()
        {
            try
            {
                Time now = TimeNow;
                string msg;
                const string endBrace = "]";
                if (now.Milliseconds > 120000)
                {
                    long minutes = now.Milliseconds / Time.MillisecondsPerMinute;
                    long sec = now.Milliseconds - (minutes * Time.MillisecondsPerMinute);
                    long secs = sec / Time.MillisecondsPerSecond;
                    sec = sec - (secs * Time.MillisecondsPerSecond);
                    msg = "[" + minutes + ":" + secs.ToString("00") + "." + sec.ToString("000") + endBrace;
                }
                else
                {
                    long secs = now.Milliseconds / Time.MillisecondsPerSecond;
                    long sec = now.Milliseconds - (secs * Time.MillisecondsPerSecond);
                    msg = "[" + secs.ToString("00") + "." + sec.ToString("000") + " sec" + endBrace;
                }

                return msg;
            }
            catch (Exception ex)
            {
                return "[Time-EXCEPTION:' " + ex.Message + "']";
            }
        }

        /// <summary>
        /// Handles start from the absolute tick count modulo 1000000 and then increase by one.
        /// Dictionary.Add throws for an object that already has a handle, so new objects should go
        /// through GetDebugHandle.
        /// </summary>
        public static int GetNextDebugHandle(object obj)
        {
            if (s_NextDebugHandle == -1)
            {
                s_NextDebugHandle = Environment.TickCount;
                if (s_NextDebugHandle < 0)
                    s_NextDebugHandle = s_NextDebugHandle * (-1);

                s_NextDebugHandle = s_NextDebugHandle % 1000000;
            }

            int handle = s_NextDebugHandle++;
            s_DebugHandles.Add(obj, handle);

            return handle;
        }

        public static int GetDebugHandle(object obj)
        {
            if (s_DebugHandles == null)
                s_DebugHandles = new Dictionary<object, int>();
            int handle;
            if (!s_DebugHandles.TryGetValue(obj, out handle))
                handle = GetNextDebugHandle(obj);

            return handle;
        }

        public static string GetDebugHandleSuffix(object obj)
        {
            int handle = GetDebugHandle(obj);

            return "<#" + handle + ">";
        }

        /// <summary>
        /// Returns a tag made of the object's type name and its stable handle; a null object gets a
        /// fixed placeholder instead.
        /// </summary>
        public static string GetDebugHandleTypePrefix(object obj)
        {
            if (obj == null)
                return "<nullObj>";
            int handle = GetDebugHandle(obj);

            return "<" + obj.GetType().Name + "#" + handle + ">";
        }

        public static string GetRunningFilename()
        {
            return "iFly";
        }

        #endregion Globals





        #region Exceptions

        public class Exceptions
        {
            public static object sl = new object();
            public static int ErrorCounter = 0;

            static string s_ExceptionLogFilename;
            public static bool ShowMessage = false;
            /// <summary>
            /// Built lazily under the user directory on first use.
            /// </summary>
            private static string ExceptionLogFilename
            {
                get
                {
                    if (s_ExceptionLogFilename == null)
                    {
                        s_ExceptionLogFilename = Constants.UserDir + "exceptions.log";
                    }
                    return s_ExceptionLogFilename;
                }
            }
            public static bool LoggingError;

            /// <summary>
            /// Writes the exception to the main log, then, under the sl lock, optionally shows a
            /// dialog and appends a date line, the source and the message to a separate exceptions
            /// file.
            /// </summary>
            public static void Log(string source, Exception ex)
            {
                lorriRo.Log.Error("Exception: {0}, {1}", source, ex);

                ErrorCounter++;
                lorriRo.Lock.Execute(sl, "Log.Exceptions", delegate
                {
                    if (ShowMessage)
                    {
                        string msg = null;
                        msg = source + ":" + ex.Message;
                        if (ex.InnerException != null && ex.Message != ex.InnerException.Message)
                            msg = msg + "\r\ninner: " + ex.InnerException.Message;
                        iMessageBox.ShowModal(null, msg, "Exception Log");
                    }
                    try
                    {
                        if (System.IO.File.Exists(ExceptionLogFilename))
                        {
                            var fi = new System.IO.FileInfo(ExceptionLogFilename);
                            // Rotation happens once the file exceeds 5000 bytes: it replaces any
                            // previous "_bu" backup, so at most one older generation is kept.
                            if (fi.Length > 5000)
                            {
                                string backup = ExceptionLogFilename + "_bu";
                                if (System.IO.File.Exists(backup))
                                    System.IO.File.Delete(backup);
                                System.IO.File.Move(ExceptionLogFilename, backup);
                            }
                        }
                        System.IO.StreamWriter writer = null;
                        writer = new System.IO.StreamWriter(ExceptionLogFilename, true);

                        writer.WriteLine(Time.Now.ToString("dddd, MMMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + Time.Now.ToLongTimeString());
                        writer.Write(source);
                        writer.Write(", ");
                        if (ex != null)
                            writer.Write(ex.Message);
                        writer.Close();
                        writer.Dispose();
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                    catch
                    {
                        // Failures while writing the exceptions file only set LoggingError; they
                        // are never rethrown.
                        LoggingError = true;
                    }
#pragma warning restore CA1031 // Do not catch general exception types
                }, 300);
            } // Log()
        } // Exceptions


        #endregion Exceptions
    } // Log

}
