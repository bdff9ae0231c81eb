/*
 * Keeps one process-wide corrected UTC clock. The single instance records UtcNow and starts a
 * Stopwatch, and each reading adds the elapsed time and a delta learned from an NTP server. Start
 * creates the instance and runs Initialize on its own thread, which asks the servers in turn; if
 * none answers, it falls back to the delta stored in the registry and to the Windows event logs to
 * grade how far the local clock can be believed. A one-shot timer then re-runs RefreshClock after
 * an hour following a sync, or after five minutes otherwise. Each refresh is limited by the
 * timeout given to Start, counted from _refreshStartTime, and during initialization the event-log
 * walk gets whatever that budget has left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SolraVio.Clock.MFToolkit.Net.Ntp;
using Microsoft.Win32;

namespace SolraVio.Clock
{
    public class DeltaClock
    {
        #region Fields

        /// <summary>
        /// Backing delegates for the two events; the accessors below update them with
        /// compare-and-swap, and Initialize invokes them once when it finishes.
        /// </summary>
        private EventHandler _initializeCompletedHandler;
        private EventHandler<DeltaClockErrorEventArgs> _initializeErrorHandler;

        /// <summary>
        /// Upper bound for one NTP query; the real per-server wait is this or the remaining budget,
        /// whichever is smaller.
        /// </summary>
        private const int NtpRequestTimeoutMs = 5000;
        /// <summary>
        /// Delay before the next refresh after a successful NTP sync; the offline value is used
        /// after a fallback or a failed refresh.
        /// </summary>
        private const int RefreshTimeoutWhenOnlineMs = 3600000;  // 1h
        private const int RefreshTimeoutWhenOfflineMs = 300000;  // 5m

        #endregion

        #region Variables

        /// <summary>
        /// Servers to try in order; index 0 is the last one that answered, kept there by ToTop
        /// swaps and persisted in the registry.
        /// </summary>
        private readonly List<string> _ntpServers;

        private Thread _threadToInitialize;
        private Timer _timerToRefresh;
        /// <summary>
        /// Signalled by Timer.Dispose once any TimerRefresh callback in progress has returned, so
        /// Stop knows no callback is still running.
        /// </summary>
        private readonly ManualResetEvent _timerToRefreshFinished;
        /// <summary>
        /// Set only by Stop; NtpClient and EventLogAnalyzer poll it to abort their work, and
        /// TimerRefresh checks it before rescheduling.
        /// </summary>
        private readonly ManualResetEvent _cancelRefreshing;
        /// <summary>
        /// Per-refresh budget in milliseconds taken from Start; -1 means unlimited.
        /// </summary>
        private int _initializeTimeout;
        /// <summary>
        /// Environment.TickCount when the current RefreshClock call began; GetRestTimeout and
        /// IsRefreshTimeoutElapsed subtract from it.
        /// </summary>
        private int _refreshStartTime;

        private DateTime _lastSynchronization;
        private DeltaClockType _clockType;
        private readonly Stopwatch _stopwatch;
        /// <summary>
        /// UtcNow captured once; together with the Stopwatch's elapsed time it gives a local
        /// reading that later changes to the system clock do not move.
        /// </summary>
        private readonly DateTime _localTimerStartTime;
        /// <summary>
        /// Correction added to every reading: NTP time minus the local reading at sync, a delta
        /// loaded from the registry, or zero.
        /// </summary>
        private TimeSpan _delta;

        private DeltaClockRegUtils _regUtils;

        #endregion

        #region Constructor

        private DeltaClock(RegistryKey settingsRegistryKey)
        {
            _threadToInitialize = null;
            _timerToRefresh = null;
            _timerToRefreshFinished = new ManualResetEvent(false);
            _cancelRefreshing = new ManualResetEvent(false);
            _initializeTimeout = -1;
            _clockType = DeltaClockType.NotSyncedBad;
            _delta = TimeSpan.Zero;

            _regUtils = new DeltaClockRegUtils(settingsRegistryKey);

            // The resource holds the server names separated by '|'.
            _ntpServers = new List<string>(Properties.Resources.NtpServers.Split('|'));
            var goodNtpServer = _regUtils.LoadLastGoodNtpServer();
            if (!string.IsNullOrEmpty(goodNtpServer))
            {
                // Swaps the last server that answered into first place; nothing changes if that
                // name is no longer in the resource list.
                _ntpServers.ToTop(goodNtpServer);
            }

            // The start time is taken just before the Stopwatch starts, so both refer to the same
            // instant.
            _stopwatch = new Stopwatch();
            _localTimerStartTime = DateTime.UtcNow;
            _stopwatch.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set by Start and cleared by Stop; null while no clock is running.
        /// </summary>
        public static DeltaClock Instance { get; private set; }

        public DateTime LastSynchronization
        {
            get
            {
                return _lastSynchronization;
            }
        }

        /// <summary>
        /// True only after Initialize ends without an exception; it stays false after a failure.
        /// </summary>
        public bool IsInitializationCompleted { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing if a clock is already running, so a second call with another key or timeout
        /// is ignored until Stop. Otherwise it builds the instance and starts Initialize on a new
        /// thread, returning before any sync has happened.
        /// </summary>
        public static void Start(RegistryKey settingsRegistryKey, int timeout = -1)
        {
            if (Instance != null)
            {
                return;
            }
            Stop(timeout);

            Instance = new DeltaClock(settingsRegistryKey)
                                    {
                                        IsInitializationCompleted = false,
                                        _initializeTimeout = timeout
                                    };
            Instance._cancelRefreshing.Reset();
            Instance._threadToInitialize = new Thread(Instance.Initialize);
            Instance._threadToInitialize.Start();
        }

        /// <summary>
        /// The order matters: the cancel event is set first so any NTP wait or event-log walk in
        /// progress throws Canceled; then the timer is disposed and its running callback awaited;
        /// only then is the initialization thread joined for up to timeout ms (-1 waits forever)
        /// and aborted if still running.
        /// </summary>
        public static void Stop(int timeout = -1)
        {
            if (Instance == null)
            {
                return;
            }
            Instance._cancelRefreshing.Set();
            if (Instance._timerToRefresh != null)
            {
                Instance._timerToRefreshFinished.Reset();
                // Dispose(WaitHandle) signals _timerToRefreshFinished once any callback in
                // progress has returned, so waiting on it means no TimerRefresh is still running
                // when Instance is cleared.
                Instance._timerToRefresh.Dispose(Instance._timerToRefreshFinished);
                if (!Instance._timerToRefreshFinished.WaitOne(Timeout.Infinite))
                {
                    Instance._timerToRefresh.Dispose();
                }
                Instance._timerToRefresh = null;
            }
            if (Instance._threadToInitialize != null)
            {
                if (!Instance._threadToInitialize.Join(timeout))
                {
                    Instance._threadToInitialize.Abort();
                }
                Instance._threadToInitialize = null;
            }
            Instance = null;
        }

        /// <summary>
        /// Reading = start time + elapsed + delta. Example: started at 10:00:00 UTC, 30 minutes
        /// elapsed and a delta of +2 s give 10:30:02, tagged with the current clock type. Right
        /// after an NTP sync it equals the server time, since _delta was computed from the same
        /// sum.
        /// </summary>
        public DeltaClockDateTime GetCurrentDateTime()
        {
            return new DeltaClockDateTime { DateTime = _localTimerStartTime + _stopwatch.Elapsed + _delta, Type = _clockType };
        }

        /// <summary>
        /// Lock-free subscription: the new delegate list is built from a snapshot and stored only
        /// if the field still holds that snapshot; otherwise the loop retries with the value
        /// another thread stored. Initialize invokes whatever list is present when it finishes, so
        /// a handler added afterwards is not called.
        /// </summary>
        public event EventHandler InitializeCompleted
        {
            add
            {
                EventHandler initializeCompletedHandler = _initializeCompletedHandler;
                EventHandler comparand;
                do
                {
                    comparand = initializeCompletedHandler;
                    var newHandler = (EventHandler)Delegate.Combine(comparand, value);
                    initializeCompletedHandler = Interlocked.CompareExchange(ref _initializeCompletedHandler, newHandler, comparand);
                } while (initializeCompletedHandler != comparand);
            }
            remove
            {
                EventHandler initializeCompletedHandler = _initializeCompletedHandler;
                EventHandler comparand;
                do
                {
                    comparand = initializeCompletedHandler;
                    var newHandler = (EventHandler)Delegate.Remove(comparand, value);
                    initializeCompletedHandler = Interlocked.CompareExchange(ref _initializeCompletedHandler, newHandler, comparand);
                } while (initializeCompletedHandler != comparand);
            }
        }

        /// <summary>
        /// Same compare-and-swap pattern as InitializeCompleted.
        /// </summary>
        public event EventHandler<DeltaClockErrorEventArgs> InitializeError
        {
            add
            {
                EventHandler<DeltaClockErrorEventArgs> initializeErrorHandler = _initializeErrorHandler;
                EventHandler<DeltaClockErrorEventArgs> comparand;
                do
                {
                    comparand = initializeErrorHandler;
                    var newHandler = (EventHandler<DeltaClockErrorEventArgs>)Delegate.Combine(comparand, value);
                    initializeErrorHandler = Interlocked.CompareExchange(ref _initializeErrorHandler, newHandler, comparand);
                } while (initializeErrorHandler != comparand);
            }
            remove
            {
                EventHandler<DeltaClockErrorEventArgs> initializeErrorHandler = _initializeErrorHandler;
                EventHandler<DeltaClockErrorEventArgs> comparand;
                do
                {
                    comparand = initializeErrorHandler;
                    var newHandler = (EventHandler<DeltaClockErrorEventArgs>)Delegate.Remove(comparand, value);
                    initializeErrorHandler = Interlocked.CompareExchange(ref _initializeErrorHandler, newHandler, comparand);
                } while (initializeErrorHandler != comparand);
            }
        }

        #region Private Methods

        /// <summary>
        /// True when a budget is set and at least that many milliseconds have passed since
        /// RefreshClock began.
        /// </summary>
        private bool IsRefreshTimeoutElapsed()
        {
            return _initializeTimeout != -1 && Environment.TickCount - _refreshStartTime >= _initializeTimeout;
        }

        /// <summary>
        /// Milliseconds left of the budget, never below 0, or -1 when unlimited. Example: a budget
        /// of 12000 with 9000 elapsed gives 3000; with 13000 elapsed it gives 0.
        /// </summary>
        private int GetRestTimeout()
        {
            if (_initializeTimeout == -1)
            {
                return -1;
            }
            int restTimeout = _initializeTimeout - (Environment.TickCount - _refreshStartTime);
            return restTimeout >= 0 ? restTimeout : 0;
        }

        /// <summary>
        /// Tries the servers from the front until one answers, then stores the delta, the sync time
        /// and the type NtpExact and returns true. A server that fails for any reason other than
        /// cancellation is skipped, and false means every server failed. It throws
        /// DeltaClockException on cancel, or when the budget has run out, which is checked before
        /// each server and again after the loop.
        /// </summary>
        private bool RefreshClock()
        {
            bool result = false;
            _refreshStartTime = Environment.TickCount;
            for (int i = 0; i < _ntpServers.Count; i++)
            {
                int restTimeout = GetRestTimeout();
                // Example: with 3000 ms left this server is capped at 3000 instead of 5000; with
                // no budget each server gets 5000.
                int timeout = restTimeout == -1 ? NtpRequestTimeoutMs : Math.Min(NtpRequestTimeoutMs, restTimeout);
                if (timeout == 0)
                {
                    throw new DeltaClockException(DeltaClockState.Timeout);
                }
                DateTime ntpTime;
                try
                {
                    ntpTime = NtpClient.GetNetworkTime(_ntpServers[i], _cancelRefreshing, timeout);
                }
                catch (NtpClientException ex)
                {
                    if (ex.Code == NtpClientCode.Canceled)
                    {
                        throw new DeltaClockException(DeltaClockState.Canceled);
                    }
                    continue;
                }
                // Chosen so that GetCurrentDateTime returns ntpTime at this moment: if the local
                // reading is 12:00:00 and the server says 12:00:03, the delta is +3 s.
                _delta = ntpTime - (_localTimerStartTime + _stopwatch.Elapsed);
                _clockType = DeltaClockType.NtpExact;
                _lastSynchronization = ntpTime;
                _regUtils.SaveLastSynchronizationTime(ntpTime);
                _regUtils.SaveDeltaTime(_delta);
                // Swapping the answering server to index 0 makes it the first one tried on the
                // next refresh, and after a restart through the registry.
                if (i != 0)
                {
                    _ntpServers.ToTop(_ntpServers[i]);
                    _regUtils.SaveLastGoodNtpServer(_ntpServers[0]);
                }
                result = true;
                break;
            }
            if (IsRefreshTimeoutElapsed())
            {
                throw new DeltaClockException(DeltaClockState.Timeout);
            }
            return result;
        }

        /// <summary>
        /// Runs once on the thread made by Start. If NTP fails it falls back in steps: a stored
        /// sync gives LocalBad with the stored delta, no stored sync gives NotSyncedBad, and the
        /// event logs may upgrade either. It then arms the first refresh and raises one of the two
        /// events.
        /// </summary>
        private void Initialize()
        {
            var state = DeltaClockState.Succeeded;
            try
            {
                if (!RefreshClock())
                {
                    // Zero ticks mean no sync time was stored, or it could not be read.
                    var lastSyncTime = _regUtils.LoadLastSynchronizationTime();
                    if (lastSyncTime.Ticks == 0)
                    {
                        _clockType = DeltaClockType.NotSyncedBad;
                        _delta = TimeSpan.Zero;
                    }
                    else
                    {
                        _clockType = DeltaClockType.LocalBad;
                        _delta = _regUtils.LoadDeltaTime();
                    }

                    // The walk stops at lastSyncTime, watches the cancel event and gets what is
                    // left of this refresh's budget; its constructor does all the work.
                    var analyzer = new EventLogAnalyzer(lastSyncTime, _cancelRefreshing, GetRestTimeout());
                    // A time-service sync found in the System log means Windows set the clock
                    // itself, so the local clock is taken as exact with a zero delta, and that
                    // time is saved as the last sync.
                    if (analyzer.LastW32TimeSyncTime != EventLogAnalyzer.InvalidTime)
                    {
                        _clockType = DeltaClockType.LocalExact;
                        _lastSynchronization = analyzer.LastW32TimeSyncTime;
                        _delta = TimeSpan.Zero;
                        _regUtils.SaveLastSynchronizationTime(_lastSynchronization);
                        _regUtils.SaveDeltaTime(_delta);
                    }
                    else if (lastSyncTime >= analyzer.MinMonotoneIntervalTime)
                    {
                        // The logs show no backward jump of more than five seconds back to the
                        // last sync, so LocalBad becomes LocalExact and NotSyncedBad becomes
                        // NotSyncedExact. With no stored sync, this needs MinMonotoneIntervalTime
                        // to be InvalidTime, that is, both logs missing or empty.
                        _clockType = _clockType == DeltaClockType.LocalBad ? DeltaClockType.LocalExact : DeltaClockType.NotSyncedExact;
                    }
                }
                // The first refresh comes after an hour only if NTP answered; any fallback retries
                // in five minutes.
                var t = 
                    _clockType == DeltaClockType.NtpExact ? 
                    RefreshTimeoutWhenOnlineMs : RefreshTimeoutWhenOfflineMs;
                // A period of Infinite makes the timer one-shot; TimerRefresh re-arms it each
                // time.
                _timerToRefresh = new Timer(TimerRefresh, null, t, Timeout.Infinite);
            }
            catch (ThreadAbortException)
            {
                // Reached when Stop aborts this thread after its join timeout.
                state = DeltaClockState.ForceTerminated;
            }
            catch (Exception)
            {
                // Every other failure, including the Canceled and Timeout DeltaClockExceptions
                // from RefreshClock and EventLogAnalyzer, is reported as Unknown.
                state = DeltaClockState.Unknown;
            }

            // Handlers run on this background thread, not on the thread that called Start.
            if (state == DeltaClockState.Succeeded)
            {
                IsInitializationCompleted = true;
                if (_initializeCompletedHandler != null)
                {
                    _initializeCompletedHandler(this, new EventArgs());
                }
            }
            else
            {
                if (_initializeErrorHandler != null)
                {
                    _initializeErrorHandler(this, new DeltaClockErrorEventArgs(state));
                }
            }
        }

        /// <summary>
        /// Any failure, including a timeout, only schedules the next try in five minutes; a cancel
        /// by Stop schedules nothing.
        /// </summary>
        private void TimerRefresh(object state)
        {
            try
            {
                var result = RefreshClock();
                // Same intervals as after initialization: one hour after a sync, five minutes when
                // every server failed.
                var t = result ? RefreshTimeoutWhenOnlineMs : RefreshTimeoutWhenOfflineMs;
                _timerToRefresh.Change(t, Timeout.Infinite);
            }
            catch
            {
                if (!_cancelRefreshing.WaitOne(0))
                {
                    _timerToRefresh.Change(RefreshTimeoutWhenOfflineMs, Timeout.Infinite);
                }
            }
        }

        #endregion Private Methods

        #endregion
    }
}
