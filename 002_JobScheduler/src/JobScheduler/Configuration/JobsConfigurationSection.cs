/*
 * Root of the "jobs" configuration section, which holds one cron scheduler element and one dynamic
 * scheduler element.
 */
using System.Web;
using System.Configuration;

namespace Valbeto.JobScheduler.Configuration
{
	public class JobsConfigurationSection : ConfigurationSection
	{
		#region Static methods

		public static JobsConfigurationSection GetSection()
		{
			// Returns null when the section is absent or of another type, and both applications
			// then skip initializing.
			return ConfigurationManager
            	.GetSection("jobs") as JobsConfigurationSection;
		}

		#endregion

		#region Public properties

		[ConfigurationProperty("cron", IsRequired = false)]
		public CronSchedulerConfigurationElement Cron
		{
			get
			{
				// A missing element yields a fresh one with default values instead of null.
				return (CronSchedulerConfigurationElement)(base["cron"] ?? new CronSchedulerConfigurationElement());
			}
		}

		[ConfigurationProperty("dynamic", IsRequired = false)]
		public DynamicSchedulerConfigurationElement Dynamic
		{
			get
			{
				return (DynamicSchedulerConfigurationElement)(base["dynamic"] ?? new DynamicSchedulerConfigurationElement());
			}
		}

		#endregion
	}
}
