/*
 * Runs queued log tasks on one worker thread. SimpleWorker shares a TaskList of TaskItem objects
 * with its owner. Standby blocks the calling thread in a wait loop, HereComesTheJob wakes it to
 * run every enabled task once, and Terminal ends the loop. During a pass each task receives
 * IsJobStopped as its stop check, so Stop, called from another thread, can end sending between
 * rows.
 */
using System.Collections.Generic;
using System.Threading;

using log4net;

using LogForwarder.Task;
using LogForwarder.DataProvider;
using LogForwarder.Config;
using LogForwarder.Network;
using System.Diagnostics;
using LogForwarder.Utilities;

namespace LogForwarder.Task
{
    /// <summary>
    /// Thin wrapper over List&lt;T&gt;. add takes its argument by ref but only appends the
    /// reference.
    /// </summary>
    class TaskList<T> where T : class, new()
    { 
        public TaskList()
        {
        }
        ~TaskList()
        {
        }

        public T this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                list[index] = value;
            }
        }

        public void add(ref T task)
        {
            list.Add(task);
        }

        public void Clear()
        {
            list.Clear();
        }

        public int GetCount()
        {
            return list.Count;
        }

        private List<T> list = new List<T>();
    }

    class SimpleWorker
    {
        static readonly ILog _log = LogManager.GetLogger(typeof(SimpleWorker));
        
        public delegate void JobDoneCall();


        /// <summary>
        /// The list object itself is kept, so tasks the owner adds to it later are seen by the next
        /// pass.
        /// </summary>
        public SimpleWorker(ref TaskList<TaskItem> taskList)
        {
            _doJobEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);
            _shutdownEvent = new ManualResetEvent(false);

            _taskList = taskList;
        }

        ~SimpleWorker()
        {
            _jobDone = null;
        }

        public void SetJobDoneEvent(JobDoneCall call)
        {
            _jobDone = call;
        }

        /// <summary>
        /// Blocks the calling thread until shutdown, and jobs run on that same thread. A caller
        /// that must stay responsive therefore has to call it from a separate thread.
        /// </summary>
        public void Standby()
        {
            StateWaitingForJob();
        }

        public void HereComesTheJob()
        {
            _log.Debug("worker received a job.");
            _doJobEvent.Set();
        }

        /// <summary>
        /// The stop event is auto-reset, so the next IsJobStopped call consumes it. A Stop issued
        /// while no pass is running stays pending and stops the first row check of the next pass.
        /// </summary>
        public void Stop()
        {
            _log.Debug("worker action = stop.");
            _stopEvent.Set();
        }

        /// <summary>
        /// Sets Shutdown on each task, pausing one second per task, so 4 tasks take about 4
        /// seconds, and then signals shutdown. A pass already running finishes first, because the
        /// wait loop sees the event only between passes.
        /// </summary>
        public void Terminal()
        {
            _log.Debug("worker action = terminal.");

            for (int i = 0; i < _taskList.GetCount(); i++)
            {
                TaskItem task = _taskList[i];
                task.Shutdown = true;
                System.Threading.Thread.Sleep(1000);
            }
            _shutdownEvent.Set();
        }

        private void StateWaitingForJob()
        {
            WaitHandle[] events = new WaitHandle[] { _doJobEvent, _shutdownEvent };

            while (!bShutdown)
            {
                _log.Debug("worker status = waiting.");
                // WaitAny returns the lowest signaled index. If a job and shutdown are both
                // pending, the job runs first; the manual-reset shutdown event stays set and ends
                // the loop on the next wait.
                switch (WaitHandle.WaitAny(events))
                {
                    case 0: /// doing the job
                        DoJob();
                        break;

                    case 1: /// Shutdown
                        StateShutdown();
                        break;
                }
            }
        }

        private void StateShutdown()
        {
            _log.Debug("worker status = shutdown.");
            bShutdown = true;
        }

        /// <summary>
        /// Runs each enabled task in list order. Types 0 to 5 need their script file to exist, and
        /// other types are only logged. The callback set through SetJobDoneEvent is invoked at the
        /// end, so it must be set before the first job, or the call throws a
        /// NullReferenceException.
        /// </summary>
        private void DoJob()
        {
            _log.DebugFormat("worker action = doing. task count = {0}", _taskList.GetCount());
            for (int i = 0; i < _taskList.GetCount(); i++)
            {
                TaskItem task = _taskList[i];
                if (task.Enabled)
                {
                    _log.InfoFormat("doing event: name = {0}, id = {1}, type = {2}.", task.EventInfo.SectionName, task.EventId, task.EventInfo.InfoType);
                    switch (task.EventInfo.InfoType)
                    {
                        case 0:
                            if (!Utilities.Utilities.CheckFileExist(task.Script_file))
                            {
                                _log.ErrorFormat("script fule doesn't exist, file = {0}.", task.Script_file);
                                break;
                            }
                            task.Do(IsJobStopped);
                            break;

                        case 1:
                        case 2:
                        case 3:
                        case 4:
                        case 5: // avd
                            if (!Utilities.Utilities.CheckFileExist(task.Script_file))
                            {
                                _log.ErrorFormat("script file doesn't exist, file = {0}.", task.Script_file);
                                break;
                            }
                            task.Do(IsJobStopped);
                            break;

                        default:
                            _log.ErrorFormat("unknown Event type = {0}.", task.EventInfo.InfoType);
                            break;
                    }
                }

                // A task that ended as Stopped is reset to Waiting and ends the pass, so the tasks
                // after it wait for the next job signal.
                if (task.Status == TaskStatus.Stopped)
                {
                    task.Status = TaskStatus.Waiting;
                    break;
                }
            }

            _jobDone();
        }

        /// <summary>
        /// Waits up to 10 ms for the stop event and returns true if it was set, which also resets
        /// it.
        /// </summary>
        public bool IsJobStopped()
        {
            _log.Debug("Check stop Event");

            if (_stopEvent.WaitOne(10, false))
                return true;
            else
                return false;
        }

        uint uTriggerTimes = 0;

        private TaskList<TaskItem> _taskList;
        private AutoResetEvent _doJobEvent;
        private AutoResetEvent _stopEvent;
        private ManualResetEvent _shutdownEvent;
        private bool bShutdown = false;

        private JobDoneCall _jobDone = null;
    }
}
