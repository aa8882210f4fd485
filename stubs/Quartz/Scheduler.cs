// Stand-in for Quartz.NET 1.0 (not served by any registry here): a small working replacement
// with only the members that Valbeto.JobScheduler calls, written from those callers.
// Jobs are kept in memory (RAM job store) and run on a pool of worker threads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Quartz
{
	public interface IScheduler
	{
		string SchedulerName { get; }

		void Start();

		void Shutdown(bool waitForJobsToComplete);

		DateTime ScheduleJob(JobDetail jobDetail, Trigger trigger);

		void AddJob(JobDetail jobDetail, bool replace);

		DateTime? RescheduleJob(string triggerName, string groupName, Trigger newTrigger);

		JobDetail GetJobDetail(string jobName, string groupName);

		Trigger GetTrigger(string triggerName, string groupName);

		string[] GetJobNames(string groupName);

		IList GetCurrentlyExecutingJobs();

		void AddGlobalJobListener(IJobListener jobListener);

		void AddGlobalTriggerListener(ITriggerListener triggerListener);
	}

	public interface ISchedulerFactory
	{
		IScheduler GetScheduler();

		IScheduler GetScheduler(string schedName);
	}

	/// <summary>
	/// The worker thread that runs a job.
	/// </summary>
	public sealed class QuartzThread
	{
		[ThreadStatic]
		private static QuartzThread _current;

		private readonly string _name;

		internal QuartzThread(string name, ThreadStart body)
		{
			this._name = name;
			this.Thread = new Thread(() => { _current = this; body(); }) { Name = name, IsBackground = true };
		}

		internal Thread Thread { get; private set; }

		/// <summary>The worker thread running a job on this thread, else null.</summary>
		public static QuartzThread Current()
		{
			return _current;
		}

		public override string ToString()
		{
			return this._name;
		}
	}

	internal sealed class Scheduler : IScheduler
	{
		internal const string DefaultGroup = "DEFAULT";

		private static readonly TimeSpan MisfireThreshold = TimeSpan.FromMinutes(1);

		private readonly object _lock = new object();
		private readonly string _name;
		private readonly int _threadCount;
		private readonly Action<Scheduler> _onShutdown;
		private readonly Dictionary<string, JobDetail> _jobs = new Dictionary<string, JobDetail>();
		private readonly Dictionary<string, Trigger> _triggers = new Dictionary<string, Trigger>();
		private readonly List<IJobListener> _jobListeners = new List<IJobListener>();
		private readonly List<ITriggerListener> _triggerListeners = new List<ITriggerListener>();
		private readonly Queue<JobExecutionContext> _ready = new Queue<JobExecutionContext>();
		private readonly List<JobExecutionContext> _executing = new List<JobExecutionContext>();
		private readonly List<QuartzThread> _threads = new List<QuartzThread>();
		private bool _started;
		private bool _shutdown;

		internal Scheduler(string name, int threadCount, Action<Scheduler> onShutdown)
		{
			this._name = name;
			this._threadCount = threadCount;
			this._onShutdown = onShutdown;
		}

		public string SchedulerName
		{
			get { return this._name; }
		}

		public void Start()
		{
			lock (this._lock)
			{
				if (this._shutdown)
					throw new InvalidOperationException("The scheduler has been shut down.");
				if (this._started)
					return;

				this._started = true;
				for (int i = 1; i <= this._threadCount; i++)
					this._threads.Add(new QuartzThread(this._name + "_Worker-" + i, this.RunWorker));
				this._threads.Add(new QuartzThread(this._name + "_SchedulerThread", this.RunScheduler));
				this._threads.ForEach(t => t.Thread.Start());
			}
		}

		public void Shutdown(bool waitForJobsToComplete)
		{
			lock (this._lock)
			{
				if (this._shutdown)
					return;

				this._shutdown = true;
				Monitor.PulseAll(this._lock);
			}

			if (waitForJobsToComplete)
				this._threads.ForEach(t => t.Thread.Join());

			this._onShutdown(this);
		}

		public DateTime ScheduleJob(JobDetail jobDetail, Trigger trigger)
		{
			lock (this._lock)
			{
				trigger.JobName = jobDetail.Name;
				trigger.JobGroup = jobDetail.Group;
				trigger.PreviousFireTimeUtc = null;
				trigger.NextFireTimeUtc = trigger.ComputeFirstFireTimeUtc(DateTime.UtcNow);

				if (trigger.NextFireTimeUtc == null)
					throw new ArgumentException("Based on configured schedule, the given trigger will never fire.", "trigger");

				// An existing job or trigger with the same name and group is silently overwritten
				// here, where Quartz throws ObjectAlreadyExistsException.
				this._jobs[Key(jobDetail.Name, jobDetail.Group)] = jobDetail;
				this._triggers[Key(trigger.Name, trigger.Group)] = trigger;
				Monitor.PulseAll(this._lock);

				return trigger.NextFireTimeUtc.Value;
			}
		}

		public void AddJob(JobDetail jobDetail, bool replace)
		{
			lock (this._lock)
			{
				// Here any job may be added without a trigger, and a duplicate gives
				// ArgumentException; Quartz throws SchedulerException for a job that is not
				// durable and ObjectAlreadyExistsException for a duplicate.
				if (!replace && this._jobs.ContainsKey(Key(jobDetail.Name, jobDetail.Group)))
					throw new ArgumentException("A job with this name and group already exists.", "jobDetail");

				this._jobs[Key(jobDetail.Name, jobDetail.Group)] = jobDetail;
			}
		}

		public DateTime? RescheduleJob(string triggerName, string groupName, Trigger newTrigger)
		{
			lock (this._lock)
			{
				Trigger old;
				if (!this._triggers.TryGetValue(Key(triggerName, groupName), out old))
					return null;

				this._triggers.Remove(Key(triggerName, groupName));
				return this.ScheduleJob(this._jobs[Key(old.JobName, old.JobGroup)], newTrigger);
			}
		}

		public JobDetail GetJobDetail(string jobName, string groupName)
		{
			lock (this._lock)
			{
				JobDetail jobDetail;
				this._jobs.TryGetValue(Key(jobName, groupName), out jobDetail);
				return jobDetail;
			}
		}

		public Trigger GetTrigger(string triggerName, string groupName)
		{
			lock (this._lock)
			{
				Trigger trigger;
				this._triggers.TryGetValue(Key(triggerName, groupName), out trigger);
				return trigger;
			}
		}

		public string[] GetJobNames(string groupName)
		{
			lock (this._lock)
				return this._jobs.Values.Where(j => j.Group == groupName).Select(j => j.Name).ToArray();
		}

		public IList GetCurrentlyExecutingJobs()
		{
			lock (this._lock)
				return this._executing.ToList();
		}

		public void AddGlobalJobListener(IJobListener jobListener)
		{
			lock (this._lock)
			{
				this._jobListeners.RemoveAll(l => l.Name == jobListener.Name);
				this._jobListeners.Add(jobListener);
			}
		}

		public void AddGlobalTriggerListener(ITriggerListener triggerListener)
		{
			lock (this._lock)
			{
				this._triggerListeners.RemoveAll(l => l.Name == triggerListener.Name);
				this._triggerListeners.Add(triggerListener);
			}
		}

		#region Threads

		// Hands due triggers to free workers: of those due together, the higher priority first.
		private void RunScheduler()
		{
			lock (this._lock)
			{
				while (!this._shutdown)
				{
					DateTime now = DateTime.UtcNow;

					foreach (Trigger trigger in this._triggers.Values)
						this.ApplyMisfire(trigger, now);

					int free = this._threadCount - this._executing.Count - this._ready.Count;
					// Due triggers are ordered by priority before fire time here; Quartz orders
					// them by fire time first and uses priority only to break ties.
					List<Trigger> due = this._triggers.Values
						.Where(t => t.NextFireTimeUtc <= now)
						.OrderByDescending(t => t.Priority)
						.ThenBy(t => t.NextFireTimeUtc)
						.Take(free)
						.ToList();

					foreach (Trigger trigger in due)
					{
						this._ready.Enqueue(new JobExecutionContext(this._jobs[Key(trigger.JobName, trigger.JobGroup)], trigger, now));

						trigger.PreviousFireTimeUtc = trigger.NextFireTimeUtc;
						trigger.NextFireTimeUtc = trigger.GetFireTimeAfter(trigger.NextFireTimeUtc.Value);

						if (trigger.NextFireTimeUtc == null)
						{
							this._triggers.Remove(Key(trigger.Name, trigger.Group));
							// The job goes with its finished trigger even if another trigger still
							// points to it; Quartz keeps a job while any trigger refers to it.
							this._jobs.Remove(Key(trigger.JobName, trigger.JobGroup));
						}
					}

					if (due.Count > 0)
						Monitor.PulseAll(this._lock);

					DateTime? next = this._triggers.Values.Min(t => t.NextFireTimeUtc);
					TimeSpan wait = next.HasValue ? next.Value - DateTime.UtcNow : TimeSpan.FromSeconds(1);
					Monitor.Wait(this._lock, wait < TimeSpan.Zero ? TimeSpan.FromMilliseconds(100) : (wait > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait));
				}
			}
		}

		// A cron fire time missed by more than the threshold is skipped or fired once now.
		private void ApplyMisfire(Trigger trigger, DateTime now)
		{
			if (!(trigger is CronTrigger) || !(trigger.NextFireTimeUtc < now - MisfireThreshold))
				return;

			if (trigger.MisfireInstruction == MisfireInstruction.CronTrigger.DoNothing)
				trigger.NextFireTimeUtc = trigger.GetFireTimeAfter(now);
			else
				trigger.NextFireTimeUtc = now;
		}

		private void RunWorker()
		{
			while (true)
			{
				JobExecutionContext context;
				IJobListener[] jobListeners;
				ITriggerListener[] triggerListeners;

				lock (this._lock)
				{
					while (this._ready.Count == 0 && !this._shutdown)
						Monitor.Wait(this._lock);
					if (this._shutdown)
						return;

					context = this._ready.Dequeue();
					this._executing.Add(context);
					jobListeners = this._jobListeners.ToArray();
					triggerListeners = this._triggerListeners.ToArray();
				}

				try
				{
					Execute(context, jobListeners, triggerListeners);
				}
				catch (Exception error)
				{
					Trace.TraceError("Quartz: a listener of job '{0}' failed: {1}", context.JobDetail.Name, error);
				}

				lock (this._lock)
				{
					this._executing.Remove(context);
					Monitor.PulseAll(this._lock);
				}
			}
		}

		private static void Execute(JobExecutionContext context, IJobListener[] jobListeners, ITriggerListener[] triggerListeners)
		{
			bool vetoed = false;
			foreach (ITriggerListener listener in triggerListeners)
			{
				listener.TriggerFired(context.Trigger, context);
				vetoed |= listener.VetoJobExecution(context.Trigger, context);
			}

			if (vetoed)
			{
				foreach (IJobListener listener in jobListeners)
					listener.JobExecutionVetoed(context);
				return;
			}

			foreach (IJobListener listener in jobListeners)
				listener.JobToBeExecuted(context);

			JobExecutionException jobException = null;
			Stopwatch watch = Stopwatch.StartNew();
			try
			{
				((IJob)Activator.CreateInstance(context.JobDetail.JobType)).Execute(context);
			}
			catch (JobExecutionException error)
			{
				jobException = error;
			}
			catch (Exception error)
			{
				jobException = new JobExecutionException(error);
			}
			context.JobRunTime = watch.Elapsed;

			foreach (IJobListener listener in jobListeners)
				listener.JobWasExecuted(context, jobException);
		}

		#endregion

		private static string Key(string name, string group)
		{
			return (group ?? DefaultGroup) + "." + name;
		}
	}
}

namespace Quartz.Impl
{
	using System.Collections.Specialized;

	/// <summary>
	/// Makes schedulers from Quartz properties and keeps them in a process-wide registry by instance name.
	/// </summary>
	public class StdSchedulerFactory : ISchedulerFactory
	{
		private const string RamJobStore = "Quartz.Simpl.RAMJobStore, Quartz";

		private static readonly Dictionary<string, IScheduler> _registry = new Dictionary<string, IScheduler>();

		private readonly NameValueCollection _properties;

		public StdSchedulerFactory(NameValueCollection properties)
		{
			this._properties = properties;
		}

		public IScheduler GetScheduler()
		{
			string name = this._properties["quartz.scheduler.instanceName"] ?? "QuartzScheduler";

			lock (_registry)
			{
				IScheduler scheduler;
				if (_registry.TryGetValue(name, out scheduler))
					return scheduler;

				string jobStore = this._properties["quartz.jobStore.type"] ?? RamJobStore;
				// Only the in-memory job store exists in this stub; Quartz also offers ADO.NET job
				// stores, which are refused here with NotSupportedException.
				if (jobStore.Replace(" ", string.Empty) != RamJobStore.Replace(" ", string.Empty))
					throw new NotSupportedException("Job store '" + jobStore + "' is not available: this Quartz stand-in keeps jobs in memory only ('" + RamJobStore + "').");

				int threadCount = int.Parse(this._properties["quartz.threadPool.threadCount"] ?? "10");
				if (threadCount < 1)
					throw new ArgumentException("quartz.threadPool.threadCount must be greater than zero.");

				scheduler = new Scheduler(name, threadCount, s => { lock (_registry) _registry.Remove(s.SchedulerName); });
				_registry[name] = scheduler;
				return scheduler;
			}
		}

		public IScheduler GetScheduler(string schedName)
		{
			lock (_registry)
			{
				IScheduler scheduler;
				_registry.TryGetValue(schedName, out scheduler);
				return scheduler;
			}
		}
	}
}
