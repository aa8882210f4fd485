/*
 * Pairs a runtime application with a name, which defaults to the application's type name.
 */
using System;

namespace Valbeto.JobScheduler.Hosting
{
	public class RuntimeConfiguration
	{
		private readonly RuntimeApplication _application;

		public RuntimeConfiguration(RuntimeApplication application)
			: this(null, application)
		{
		}

		private readonly string _name = string.Empty;
		public RuntimeConfiguration(string name, RuntimeApplication application)
		{
			if (application == null)
				throw new ArgumentNullException("application");

			// Example: a null name for a CronJobsApplication yields
			// Valbeto.JobScheduler.Hosting.CronJobsApplication.
			this._name = name ?? application.GetType().ToString();
			this._application = application;
		}

		public string Name
		{
			get { return this._name; }
		}

		public RuntimeApplication Application
		{
			get { return this._application; }
		}
	}
}
