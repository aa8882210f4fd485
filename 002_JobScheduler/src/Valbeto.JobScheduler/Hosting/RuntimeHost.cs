/*
 * Drives one RuntimeApplication through its start and stop lifecycle while keeping calls from
 * overlapping. Start and Stop each claim a transition under _syncObj (Stopped to Starting, or
 * Started to Stopping). They then run the application's hooks outside the lock, either inline or
 * on a task bounded by a timeout. Finally they commit the end state, or roll it back if anything
 * throws. Every hook receives a RuntimeContext carrying the application name, this host's Id and
 * the state being entered.
 */
using System;
using System.Threading.Tasks;

namespace Valbeto.JobScheduler.Hosting
{
	/// <summary> 
	/// Represents a runtime host for an application that contains plug-ins.
	/// </summary> 
	public sealed class RuntimeHost
	{
		private readonly object _syncObj;
		private readonly RuntimeApplication _application;
		private readonly string _applicationName;
		private readonly Guid _id = Guid.NewGuid();
		/// <summary>
		/// Starts as Stopped so the first Start call is accepted; Stop returns false until a Start
		/// has succeeded.
		/// </summary>
		private ExecutionState _state = ExecutionState.Stopped;

		/// <summary> 
		/// Initializes a new instance of the <see cref="RuntimeHost"/> class.
		/// </summary> 
		/// <param name="config">The config.</param> 
		public RuntimeHost(RuntimeConfiguration config)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			if (config.Application == null)
				throw new ArgumentNullException("config", "Application instance was not set.");

			_syncObj = new object();
			_application = config.Application;
			_applicationName = config.Name;
		}

		/// <summary> 
		/// Gets the ID.
		/// </summary> 
		public Guid Id
		{
			get { return _id; }
		}

		/// <summary> 
		/// Gets the name of the application.
		/// </summary> 
		public string ApplicationName
		{
			get { return _applicationName; }
		}

		/// <summary> 
		/// Starts the application instance.
		/// </summary> 
		public bool Start()
		{
			return Start(TimeSpan.Zero);
		}
		/// <summary> 
		/// Starts the application instance.
		/// </summary> 
		public bool Start(TimeSpan timeout)
		{
			if (timeout < TimeSpan.Zero)
				throw new ArgumentException("timeout value must be greater than or equal to TimeSpan.Zero.");

			lock (_syncObj)
			{
				// Only a Stopped host may start; a call made while another Start is still running
				// sees Starting and returns false instead of running the hooks twice.
				if (_state != ExecutionState.Stopped)
					return false;
				_state = ExecutionState.Starting;
			}

			try
			{
				// Zero means no limit and the hooks run on the calling thread; otherwise only the
				// wait ends at the timeout, and the task itself is not cancelled.
				if (timeout == TimeSpan.Zero)
					StartPrivate();
				else
				{
					var startTask = new Task(() => StartPrivate());
					startTask.Start();
					if (!startTask.Wait(timeout))
						throw new TimeoutException(string.Format("A timeout has expired in '{0}'.  The application or its plugins failed to start in a timely matter.", _application.GetType().AssemblyQualifiedName));
				}
			}
			catch
			{
				// Any failure, including a timeout, puts the host back to Stopped so Start can be
				// tried again, then rethrows.
				lock (_syncObj)
					_state = ExecutionState.Stopped;
				throw;
			}

			lock (_syncObj)
				_state = ExecutionState.Started;

			return true;
		}
		private void StartPrivate()
		{
			_application.OnStarting(new RuntimeContext(ApplicationName, Id, ExecutionState.Starting));
			_application.Start();
			_application.OnStarted(new RuntimeContext(ApplicationName, Id, ExecutionState.Started));
		}

		/// <summary> 
		/// Stops the application instance.
		/// </summary> 
		public bool Stop()
		{
			return Stop(TimeSpan.Zero);
		}
		/// <summary> 
		/// Stops the application instance.
		/// </summary> 
		public bool Stop(TimeSpan timeout)
		{
			if (timeout < TimeSpan.Zero)
				throw new ArgumentException("timeout value must be greater than or equal to TimeSpan.Zero.");

			lock (_syncObj)
			{
				if (_state != ExecutionState.Started)
					return false;
				_state = ExecutionState.Stopping;
			}

			try
			{
				if (timeout == TimeSpan.Zero)
					StopPrivate();
				else
				{
					var stopTask = new Task(() => StopPrivate());
					stopTask.Start();
					if (!stopTask.Wait(timeout))
						throw new TimeoutException(string.Format("A timeout has expired in '{0}'.  The application or its plugins failed to stop in a timely matter.", _application.GetType().AssemblyQualifiedName));
				}
			}
			catch
			{
				// A failed or timed-out stop restores Started, so Stop can be called again.
				lock (_syncObj)
					_state = ExecutionState.Started;
				throw;
			}

			lock (_syncObj)
				_state = ExecutionState.Stopped;

			return true;
		}
		private void StopPrivate()
		{
			_application.OnStopping(new RuntimeContext(ApplicationName, Id, ExecutionState.Stopping));
			_application.Stop();
			_application.OnStopped(new RuntimeContext(ApplicationName, Id, ExecutionState.Stopped));
		}
	}
}
