/*
 * Reads the Windows Security and System event logs to judge whether the local clock ran without
 * backward jumps since a given time, and to find the newest time-service sync. The constructor
 * picks a cancel and timeout check once, then runs Analyze at once, so the results are ready on
 * return and a cancel or timeout DeltaClockException comes out of the constructor. Each log is
 * walked from its newest entry backwards. The walk stops at the first older entry stamped more
 * than five seconds later than the entry after it, or once it reaches minTimeToAnalyze.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace SolraVio.Clock
{
    internal class EventLogAnalyzer
    {
        private const string SecurityLogName = "Security";
        private const string SystemLogName = "System";
        /// <summary>
        /// Tolerance for out-of-order timestamps between neighbouring entries.
        /// </summary>
        private const int SecondsToIgnoreWhileReadingEventLog = 5;
        private const int W32TimeUpdateCategory = 35;
        private const string W32TimeSourceNameContains = "Time";
        private const string SkipEventLogSource = "EventLog";
        /// <summary>
        /// Zero ticks mark "not found" for both results; a missing or empty log leaves its values
        /// at this.
        /// </summary>
        public static readonly DateTime InvalidTime = new DateTime(0, DateTimeKind.Unspecified);
        private readonly WaitHandle _cancelEvent;
        private readonly int _timeout;
        private readonly int _startTime;
        /// <summary>
        /// Chosen in the constructor according to which of the cancel event and the timeout were
        /// given, so the loops call it without testing them each time.
        /// </summary>
        private readonly CancelOperationIfNeeded _cancelOperationIfNeeded;
        private readonly DateTime _minTimeToAnalyze;
        private DateTime _minMonotoneIntervalTime;
        private DateTime _lastW32TimeSyncTime;

        private delegate void CancelOperationIfNeeded();

        /// <summary>
        /// A timeout of -1 means no limit; otherwise it counts from construction.
        /// </summary>
        public EventLogAnalyzer(DateTime minTimeToAnalyze, WaitHandle cancelEvent = null, int timeout = -1)
        {
            _cancelEvent = cancelEvent;
            _timeout = timeout;
            if (_cancelEvent == null)
            {
                if (_timeout == -1)
                {
                    _cancelOperationIfNeeded = CancelOperationIfNeededNone;
                }
                else
                {
                    _cancelOperationIfNeeded = CancelOperationIfNeededOnlyTimeout;
                }
            }
            else
            {
                if (_timeout == -1)
                {
                    _cancelOperationIfNeeded = CancelOperationIfNeededOnlyCancel;
                }
                else
                {
                    _cancelOperationIfNeeded = CancelOperationIfNeededAll;
                }
            }
            _minTimeToAnalyze = minTimeToAnalyze;
            _startTime = Environment.TickCount;
            Analyze();
        }

        public DateTime MinMonotoneIntervalTime
        {
            get
            {
                return _minMonotoneIntervalTime;
            }
        }

        public DateTime LastW32TimeSyncTime
        {
            get
            {
                return _lastW32TimeSyncTime;
            }
        }

        private void Analyze()
        {
            DateTime securityMintime;
            AnalyzeSecurity(out securityMintime);

            DateTime systemMintime;
            AnalyzeSystem(out systemMintime);

            // Taking the later time keeps the shorter interval that both logs agree is monotone; a
            // log that gave InvalidTime loses to any real time.
            _minMonotoneIntervalTime = securityMintime > systemMintime ? securityMintime : systemMintime;
        }

        /// <summary>
        /// Example, newest first: 12:00:10, 12:00:05, 11:59:00, 12:30:00. The minimum moves to
        /// 12:00:05, then to 11:59:00; 12:30:00 is more than 5 s after 11:59:00, so the walk stops
        /// with 11:59:00.
        /// </summary>
        private void AnalyzeSecurity(out DateTime minMototoneIntervalTime)
        {
            minMototoneIntervalTime = InvalidTime;
            if (!EventLog.Exists(SecurityLogName))
            {
                return;
            }
            using (var eventLog = new EventLog(SecurityLogName))
            {
                if (eventLog.Entries.Count == 0)
                {
                    return;
                }
                // Entries are indexed oldest first, so the walk starts at the last index.
                minMototoneIntervalTime = eventLog.Entries[eventLog.Entries.Count - 1].TimeGenerated.ToUniversalTime();
                var limit = new TimeSpan(0, 0, 0, SecondsToIgnoreWhileReadingEventLog);
                for (int i = eventLog.Entries.Count - 2; i >= 0; i--)
                {
                    _cancelOperationIfNeeded();
                    var record = eventLog.Entries[i];
                    var curTime = record.TimeGenerated.ToUniversalTime();
                    if (curTime > minMototoneIntervalTime + limit)
                    {
                        break;
                    }
                    minMototoneIntervalTime = curTime;
                    // Reaching the caller's lower bound is enough; older entries do not matter.
                    if (minMototoneIntervalTime <= _minTimeToAnalyze)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as AnalyzeSecurity, but it also records the newest time-service entry:
        /// instance id 35 from a source whose name contains "Time" in any letter case.
        /// </summary>
        private void AnalyzeSystem(out DateTime minMototoneIntervalTime)
        {
            minMototoneIntervalTime = InvalidTime;
            _lastW32TimeSyncTime = InvalidTime;
            if (!EventLog.Exists(SystemLogName))
            {
                return;
            }
            using (var eventLog = new EventLog(SystemLogName))
            {
                if (eventLog.Entries.Count == 0)
                {
                    return;
                }
                minMototoneIntervalTime = eventLog.Entries[eventLog.Entries.Count - 1].TimeGenerated.ToUniversalTime();
                var limit = new TimeSpan(0, 0, 0, SecondsToIgnoreWhileReadingEventLog);
                var firstW32TimeSync = true;
                for (int i = eventLog.Entries.Count - 2; i >= 0; i--)
                {
                    _cancelOperationIfNeeded();
                    var record = eventLog.Entries[i];
                    // Entries from the EventLog source are skipped entirely and do not take part
                    // in the monotone check.
                    if (record.Source == SkipEventLogSource)
                    {
                        continue;
                    }
                    var curTime = record.TimeGenerated.ToUniversalTime();
                    // The match is tested before the jump check, so the entry that ends the walk
                    // can still be recorded; only the first match going backwards, the newest, is
                    // kept.
                    if (firstW32TimeSync && record.InstanceId == W32TimeUpdateCategory && 
                        record.Source.IndexOf(W32TimeSourceNameContains, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        _lastW32TimeSyncTime = curTime;
                        firstW32TimeSync = false;
                    }
                    if (curTime > minMototoneIntervalTime + limit)
                    {
                        break;
                    }
                    minMototoneIntervalTime = curTime;
                    if (minMototoneIntervalTime <= _minTimeToAnalyze)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Used when neither a cancel event nor a timeout was given.
        /// </summary>
        private void CancelOperationIfNeededNone()
        {
        }

        private void CancelOperationIfNeededOnlyCancel()
        {
            if (_cancelEvent.WaitOne(0))
            {
                throw new DeltaClockException(DeltaClockState.Canceled);
            }
        }

        /// <summary>
        /// Elapsed milliseconds since construction by TickCount subtraction; throws once more than
        /// the timeout has passed.
        /// </summary>
        private void CancelOperationIfNeededOnlyTimeout()
        {
            if (Environment.TickCount - _startTime > _timeout)
            {
                throw new DeltaClockException(DeltaClockState.Timeout);
            }
        }

        /// <summary>
        /// Cancel is checked before the timeout, so when both apply the exception says Canceled.
        /// </summary>
        private void CancelOperationIfNeededAll()
        {
            if (_cancelEvent.WaitOne(0))
            {
                throw new DeltaClockException(DeltaClockState.Canceled);
            }
            if (Environment.TickCount - _startTime > _timeout)
            {
                throw new DeltaClockException(DeltaClockState.Timeout);
            }
        }
    }
}
