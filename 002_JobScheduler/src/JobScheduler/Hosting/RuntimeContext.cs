/*
 * Immutable record passed to runtime event handlers, holding the application name, runtime id and
 * execution state, all set once in the constructor.
 */
using System;

namespace Valbeto.JobScheduler.Hosting
{
	public sealed class RuntimeContext
	{
		public RuntimeContext(string applicationName, Guid runtimeId, ExecutionState state)
		{
			this._applicationName = applicationName;
			this._runtimeId = runtimeId;
			this._state = state;
		}

		private readonly ExecutionState _state;
		/// <summary>
		/// The constructor overwrites these initializers with whatever is passed in, null included.
		/// </summary>
		private readonly string _applicationName = string.Empty;
		private readonly Guid _runtimeId = Guid.Empty;

		public string ApplicationName
		{
			get { return this._applicationName; }
		}

		public Guid RuntimeId
		{
			get { return this._runtimeId; }
		}

		public ExecutionState State
		{
			get { return this._state; }
		}
	}
}
