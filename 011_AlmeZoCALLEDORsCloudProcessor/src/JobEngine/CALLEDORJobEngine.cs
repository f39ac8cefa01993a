using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using log4net;

using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.JobEngine
{
    /// <summary>
    /// One fixed job of a program: its ID, its "Namespace::Class.Method" and its cycle in seconds.
    /// </summary>
    public class ScheduleJobEntry
    {
        public readonly string ID;
        public readonly string Method;
        public readonly int RepeatInSecs;

        public ScheduleJobEntry(string id, string method, int repeatInSecs)
        {
            ID = id;
            Method = method;
            RepeatInSecs = repeatInSecs;
        }
    }

    /// <summary>
    /// The fixed jobs a program's engine starts with; the engine adds each one at Start and runs
    /// it every RepeatInSecs from then on.
    /// </summary>
    public class ScheduleJobSetting
    {
        public readonly string Name;
        public readonly List<ScheduleJobEntry> Jobs;

        public ScheduleJobSetting(string name, params ScheduleJobEntry[] jobs)
        {
            Name = name;
            Jobs = new List<ScheduleJobEntry>(jobs);
        }
    }

    /// <summary>
    /// Runs jobs named "Namespace::Class.Method" from one assembly at their times, each on a pool
    /// thread; a job never runs twice at the same time.
    /// </summary>
    public class CALLEDORJobEngine
    {
        /// <summary>
        /// The fixed jobs of sCloudProcessor; the offline-batch jobs are registered here.
        /// </summary>
        public static readonly ScheduleJobSetting sCloudScheduleJobSetting = new ScheduleJobSetting("sCloudProcessor",
            // Offline batch: suspicious-object sync with the hub, scan-engine import and profile
            // merge every minute; the global retro scan every 10 minutes, well inside the daily
            // resync its task forces.
            new ScheduleJobEntry("SyncSo_Pull", "AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch::SyncSo_Pull.StartToPull", 60),
            new ScheduleJobEntry("SyncSo_Push", "AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch::SyncSo_Push.StartToPush", 60),
            new ScheduleJobEntry("SyncSo_ImportATSEFile", "AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch::SyncSo_Push.StartToImportATSEFile", 60),
            new ScheduleJobEntry("ProfileMerge", "AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch::ProfileMergeHandler.ProfileMergeTaskMonitor", 60),
            new ScheduleJobEntry("GlobalRetroScanRequest", "AlmeZo.CALLEDOR.sCloudProcessor.RetroScanTask::GlobalRetroScanScheduleTask.SyncUserInfoAndAddGlobalScanRequest", 600),
            new ScheduleJobEntry("GlobalRetroScanReport", "AlmeZo.CALLEDOR.sCloudProcessor.RetroScanTask::GlobalRetroScanScheduleTask.RetrieveGlobalScanReport", 600));

        private const int TickMs = 200;

        private readonly ScheduleJobSetting setting_;
        private readonly Assembly assembly_;
        private readonly ILog log_;
        private readonly JobInfo jobInfo_;
        private readonly AutoResetEvent wake_ = new AutoResetEvent(false);
        private volatile bool running_;
        private Thread thread_;

        public CALLEDORJobEngine(ScheduleJobSetting setting, TmConnectionPool connPool, Assembly assembly, ILog log)
        {
            setting_ = setting;
            assembly_ = assembly;
            log_ = log;
            jobInfo_ = new JobInfo(this);
        }

        public JobInfo JobInfo
        {
            get { return jobInfo_; }
        }

        public void Start()
        {
            if (running_)
                return;
            running_ = true;
            if (setting_ != null)
            {
                // First runs one cycle after the start, when the program's set-up is done.
                foreach (ScheduleJobEntry entry in setting_.Jobs)
                    jobInfo_.StartAt(DateTime.Now.AddSeconds(entry.RepeatInSecs), entry.RepeatInSecs, entry.ID, entry.Method);
            }
            thread_ = new Thread(Loop);
            thread_.IsBackground = true;
            thread_.Name = "CALLEDORJobEngine";
            thread_.Start();
            log_.InfoFormat("Job engine started ({0} fixed jobs)", setting_ == null ? 0 : setting_.Jobs.Count);
        }

        /// <summary>
        /// Stops starting jobs and waits up to 30 seconds for the running ones to end.
        /// </summary>
        public void Stop()
        {
            if (!running_)
                return;
            running_ = false;
            wake_.Set();
            thread_.Join();
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (jobInfo_.RunningCount() > 0 && DateTime.UtcNow < until)
                Thread.Sleep(100);
            log_.Info("Job engine stopped");
        }

        internal void Wake()
        {
            wake_.Set();
        }

        private void Loop()
        {
            while (running_)
            {
                foreach (CALLEDORJob job in jobInfo_.TakeDueJobs(DateTime.Now))
                    ThreadPool.QueueUserWorkItem(delegate { Execute(job); });
                wake_.WaitOne(TickMs);
            }
        }

        private void Execute(CALLEDORJob job)
        {
            try
            {
                Invoke(job.Method, job.Args);
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                log_.ErrorFormat("Job({0}) {1} failed: {2}", job.ID, job.Method, inner);
            }
            finally
            {
                jobInfo_.Finished(job);
            }
        }

        /// <summary>
        /// Calls "Namespace::Class.Method" with the arguments: a static method directly, an
        /// instance method on a new object of the class.
        /// </summary>
        public object Invoke(string method, object[] args)
        {
            int sep = method.IndexOf("::", StringComparison.Ordinal);
            int dot = method.LastIndexOf('.');
            if (sep < 0 || dot < sep)
                throw new ArgumentException("Job method must be Namespace::Class.Method: " + method);
            string typeName = method.Substring(0, sep) + "." + method.Substring(sep + 2, dot - sep - 2);
            string methodName = method.Substring(dot + 1);

            Type type = assembly_.GetType(typeName, true);
            MethodInfo target = null;
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                if (mi.Name == methodName && mi.GetParameters().Length == args.Length)
                {
                    target = mi;
                    break;
                }
            }
            if (target == null)
                throw new MissingMethodException(typeName, methodName);

            object instance = target.IsStatic ? null : Activator.CreateInstance(type, true);
            return target.Invoke(instance, args);
        }
    }

    /// <summary>
    /// The engine's job list.
    /// </summary>
    public class JobInfo
    {
        private readonly CALLEDORJobEngine engine_;
        private readonly Dictionary<string, CALLEDORJob> jobs_ = new Dictionary<string, CALLEDORJob>();
        private readonly HashSet<CALLEDORJob> running_ = new HashSet<CALLEDORJob>();

        internal JobInfo(CALLEDORJobEngine engine)
        {
            engine_ = engine;
        }

        /// <summary>
        /// A job that first runs now and then every repeatInSecs (once, if that is 0 or less).
        /// A job of the same ID is replaced.
        /// </summary>
        public CALLEDORJob AddJob(string jobID, string method, int repeatInSecs, params object[] args)
        {
            return Add(new CALLEDORJob(this, jobID, method, DateTime.Now, TimeSpan.FromSeconds(repeatInSecs), args));
        }

        /// <summary>
        /// A job that first runs at start, then every repeatInSecs; a start in the past moves on
        /// by whole cycles to the first time not before now.
        /// </summary>
        public CALLEDORJob StartAt(DateTime start, int repeatInSecs, string jobID, string method, params object[] args)
        {
            TimeSpan cycle = TimeSpan.FromSeconds(repeatInSecs);
            DateTime now = DateTime.Now;
            if (start < now && cycle > TimeSpan.Zero)
                start = start.AddTicks(((now - start).Ticks + cycle.Ticks - 1) / cycle.Ticks * cycle.Ticks);
            return Add(new CALLEDORJob(this, jobID, method, start, cycle, args));
        }

        public CALLEDORJob StartAt(string start, int repeatInSecs, string jobID, string method, params object[] args)
        {
            return StartAt(DateTime.Parse(start), repeatInSecs, jobID, method, args);
        }

        /// <summary>
        /// A job that runs at the time of day "HH:mm" (or a full date and time), every repeatDays
        /// days.
        /// </summary>
        public CALLEDORJob RepeatAt(string timeOfDay, int repeatDays, string jobID, string method, params object[] args)
        {
            DateTime at = DateTime.Parse(timeOfDay);
            DateTime first = DateTime.Today.Add(at.TimeOfDay);
            if (first < DateTime.Now)
                first = first.AddDays(1);
            return Add(new CALLEDORJob(this, jobID, method, first, TimeSpan.FromDays(Math.Max(repeatDays, 1)), args));
        }

        public bool RemoveJob(string jobID)
        {
            lock (jobs_)
            {
                return jobs_.Remove(jobID);
            }
        }

        private CALLEDORJob Add(CALLEDORJob job)
        {
            lock (jobs_)
            {
                jobs_[job.ID] = job;
            }
            return job;
        }

        internal void Wake()
        {
            engine_.Wake();
        }

        internal List<CALLEDORJob> TakeDueJobs(DateTime now)
        {
            List<CALLEDORJob> due = new List<CALLEDORJob>();
            lock (jobs_)
            {
                List<string> finished = new List<string>();
                foreach (CALLEDORJob job in jobs_.Values)
                {
                    if (job.NextRun > now || running_.Contains(job))
                        continue;
                    due.Add(job);
                    running_.Add(job);
                    if (job.Repeat > TimeSpan.Zero)
                    {
                        while (job.NextRun <= now)
                            job.NextRun = job.NextRun.Add(job.Repeat);
                    }
                    else
                        finished.Add(job.ID);
                }
                foreach (string id in finished)
                    jobs_.Remove(id);
            }
            return due;
        }

        internal void Finished(CALLEDORJob job)
        {
            lock (jobs_)
            {
                running_.Remove(job);
            }
        }

        internal int RunningCount()
        {
            lock (jobs_)
            {
                return running_.Count;
            }
        }
    }

    public class CALLEDORJob
    {
        private readonly JobInfo owner_;

        internal CALLEDORJob(JobInfo owner, string id, string method, DateTime nextRun, TimeSpan repeat, object[] args)
        {
            owner_ = owner;
            ID = id;
            Method = method;
            NextRun = nextRun;
            Repeat = repeat;
            Args = args ?? new object[0];
        }

        public string ID { get; private set; }
        public string Method { get; private set; }
        public object[] Args { get; private set; }
        public TimeSpan Repeat { get; private set; }
        public DateTime NextRun { get; internal set; }

        /// <summary>
        /// Hands the job to the engine at once: it runs now if its first time has come, else at
        /// that time.
        /// </summary>
        public void ScheduleRunAtOnce()
        {
            owner_.Wake();
        }
    }
}
