/*
 * Runs a state machine that waits for a start signal, then calls the worker's HereComesTheJob
 * every interval or on demand, and after each call blocks until the worker reports done or a stop
 * arrives. The loop runs inside Standby on the caller's thread, moving from pending to scheduling
 * to triggering and back. Other threads steer it only through the public methods, which set or
 * reset the shared wait handles. No job runs until Enable is called, and a Terminal not cleared by
 * a later Enable makes Standby return.
 */
using System;
using LogForwarder.Task;
using System.Threading;

namespace LogForwarder.Schedule
{
    internal class SimpleTimer
    {

        #region  constructor & destructor
        public SimpleTimer(ref SimpleWorker worker)
        {
            _startEvent = new AutoResetEvent(false);
            _stopTimerEvent = new AutoResetEvent(false);
            _triggerEvent = new AutoResetEvent(false);
            // Only the shutdown event is manual-reset: it stays signaled after Terminal, so when
            // StopTimer hands control back to the pending loop, that loop still sees it and shuts
            // down, and only Enable's ResetAllEvent clears it.
            _shutdownEvent = new ManualResetEvent(false);
            _lastJobDone = new AutoResetEvent(false);
            _stopJobEvent = new AutoResetEvent(false);

            _worker = worker;
        }
        ~SimpleTimer()
        {
            _worker = null;
        }
        #endregion

        #region timer settings
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SimpleTimer));
        /// <summary>
        /// Counts triggers since construction; nothing here resets it.
        /// </summary>
        private uint _triggerTimes = 0;
        /// <summary>
        /// Milliseconds: the scheduling wait uses it directly, and Enable logs it divided by 1000,
        /// so 60000 logs as 60 seconds and 1500 as 1.
        /// </summary>
        private uint uInterval = 0;
        private bool bEnableTimer = false;
        private bool bShutdown = false;
        private SchedulerStatus _status = SchedulerStatus.Unknown;
        private DateTime _lastTriggerDate;

        #region events
        private AutoResetEvent _startEvent;
        private AutoResetEvent _stopTimerEvent;
        private AutoResetEvent _triggerEvent;
        private AutoResetEvent _lastJobDone;
        private AutoResetEvent _stopJobEvent;
        private ManualResetEvent _shutdownEvent;
        #endregion events
        #endregion timer settings

        #region Public Common Interface
        public uint TriggerTimes { get { return _triggerTimes; } }
        public DateTime LastTriggerDate { get { return _lastTriggerDate; } }
        private SimpleWorker _worker = null;
        #region Reset the timer setting
        /// <summary>
        /// Blocks the calling thread in the pending loop until shutdown is handled, so the other
        /// public methods have to be called from different threads.
        /// </summary>
        public void Standby()
        {
            StatePending();
        }
        private void ResetAllEvent()
        {
            _log.InfoFormat("Reset All Events.");

            _startEvent.Reset();
            _stopTimerEvent.Reset();
            _triggerEvent.Reset();
            _shutdownEvent.Reset();
            _lastJobDone.Reset();
            _stopJobEvent.Reset();
        }
        #endregion Reset the timer setting

        #region Public Interface
        /// <summary>
        /// Clearing every event first drops stale signals, such as a _stopJobEvent left by an
        /// earlier Disable or a _lastJobDone set outside a job wait, which would otherwise end the
        /// next job wait at once; it also clears a shutdown set by Terminal.
        /// </summary>
        public void Enable(uint interval)
        {
            _log.InfoFormat("timer action = enabled, interval = {0} seconds.", (interval / 1000));

            uInterval = interval;
            ResetAllEvent();
            _log.InfoFormat("Timer Set Event.");
            _startEvent.Set();
        }
        /// <summary>
        /// Resetting start discards an Enable the pending loop has not yet consumed; the stop-job
        /// signal ends a running job wait through the worker's Stop, and the stop-timer signal ends
        /// scheduling.
        /// </summary>
        public void Disable()
        {
            _log.Info("timer action = disabled.");
            _startEvent.Reset();
            _stopJobEvent.Set();
            _stopTimerEvent.Set();
        }
        /// <summary>
        /// Takes effect only while the scheduling wait is in progress, because each scheduling pass
        /// resets _triggerEvent before waiting; a Trigger made during pending or during a job is
        /// dropped.
        /// </summary>
        public void Trigger()
        {
            _log.Info("timer action = trigger.");
            _triggerEvent.Set();
        }

        /// <summary>
        /// Example while a job runs: the triggering wait takes the stop-job signal and stops the
        /// worker, scheduling then takes the queued stop-timer signal, and the pending loop finds
        /// shutdown still set and exits.
        /// </summary>
        public void Terminal()
        {
            _log.Debug("timer action = terminal.");
            _startEvent.Reset();
            _stopJobEvent.Set();
            _stopTimerEvent.Set();
            _shutdownEvent.Set();
        }

        public void LastJobDone()
        {
            _log.Debug("received last job-done notification.");
            _lastJobDone.Set();
        }
        #endregion Public Interface


        #region Internal Actions
        private void StatePending()
        {

            WaitHandle[] waitHandles = new WaitHandle[] { _startEvent, _shutdownEvent };
            while (!bShutdown)
            {
                _status = SchedulerStatus.Pending;
                _log.Debug("timer status = pending.");
                int iHandle = -1;
                try
                {
                    // If WaitAny throws, iHandle stays -1, and the switch only logs an error
                    // before the loop waits again.
                    iHandle = WaitHandle.WaitAny(waitHandles);
                    _log.DebugFormat("Event responsed index = {0}", iHandle);
                }
                catch (Exception e)
                {
                    _log.DebugFormat("Exception happenned : err = {0}", e.TargetSite);
                }
                //Look here, you passed the array of WaitHandle objects, and it waits for the first handle to receive a signal which is represented by the return value.
                System.Threading.Thread.Sleep(1000);
                switch (iHandle)
                {
                    case 0:
                        // Returns only once scheduling ends, after which this loop waits for the
                        // next start or shutdown.
                        StartTimer();
                        break;
                    case 1:
                        StateShutdown();
                        break;
                    default:
                        _log.ErrorFormat("unexpected WaitHandle, state = Pending, handle index = {0}.", iHandle);
                        break;
                }
            }
        }
        private void StartTimer()
        {
            _log.Debug("Start Timer");
            bEnableTimer = true;
            _log.DebugFormat("Enable Timer = {0}", bEnableTimer.ToString());
            StateScheduling();
            _log.Debug("Start Timer - left");
        }
        private void StateScheduling()
        {
            _log.DebugFormat("StateScheduling time enable = {0}", bEnableTimer.ToString());
            // When both handles are signaled, WaitAny returns the lowest index, so a stop outranks
            // a trigger or a timeout.
            WaitHandle[] waitHandles = new WaitHandle[] { _stopTimerEvent, _triggerEvent };
            while (bEnableTimer)
            {
                _status = SchedulerStatus.Scheduling;
                _log.Debug("timer status = Scheduling.");
                _triggerEvent.Reset();
                int iHandle = -1;
                try
                {
                    // An interval of 0 times out at once, so jobs then run back to back, each
                    // still waiting for its done signal.
                    iHandle = WaitHandle.WaitAny(waitHandles, (int)uInterval, false);
                    _log.DebugFormat("Event responsed index = {0}", iHandle);
                }
                catch (Exception e)
                {
                    _log.DebugFormat("Exception occurred. Err = {0}", e.Message);
                }

                //Look here, you passed the array of WaitHandle objects, and it waits for the first handle to receive a signal which is represented by the return value.
                switch (iHandle)
                {
                    case 0:
                        StopTimer();
                        break;
                    case 1:
                    // 0x102 equals WaitHandle.WaitTimeout, which is returned when the interval
                    // passes with no signal.
                    case 0x102://Time out case
                        TriggerNow();
                        break;
                    default:
                        _log.ErrorFormat("unexpected WaitHandle, state = Pending, handle index = {0}.", iHandle);
                        break;
                }
            }
        }
        private void TriggerNow()
        {
            // The log shows the count before the increment, so the first trigger logs 0.
            _log.DebugFormat("timer action = trigger, trigger times = {0}.", _triggerTimes);
            _triggerTimes += 1;
            _worker.HereComesTheJob();
            StateTriggering();
        }
        private void StopTimer()
        {
            _log.Info("timer action = stop.");
            bEnableTimer = false;
        }
        private void StateShutdown()
        {
            _status = SchedulerStatus.Unknown;
            _log.Debug("timer status = shutdown.");
            bEnableTimer = false;
            bShutdown = true;
        }
        private void StateTriggering()
        {
            _status = SchedulerStatus.Triggering;
            _lastTriggerDate = DateTime.Now;
            _log.DebugFormat("timer status = triggering.");
            WaitHandle[] waitHandles = new WaitHandle[] { _stopJobEvent, _lastJobDone };
            // Waits with no timeout, so the timer stays here until LastJobDone or a stop-job
            // signal arrives.
            int iHandle = WaitHandle.WaitAny(waitHandles);
            switch (iHandle)
            {
                case 0:
                    _worker.Stop();
                    break;
                case 1:
                    break;
                default:
                    _log.ErrorFormat("unexpected WaitHandle, state = Pending, handle index = {0}.", iHandle);
                    break;
            }
        }

        #endregion Internal Actions
        #endregion Common Interface

        #region Get Status
        public SchedulerStatus GetCurrentStatus()
        {
            return _status;
        }
        #endregion Get Status
    }
}
