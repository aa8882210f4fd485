/*
 * Configures the cron scheduler by adding a jobs collection and naming the Quartz instance "cron"
 * on top of the shared scheduler properties.
 */
using System.Web;
using System.Configuration;
using System.Collections.Specialized;

namespace Valbeto.JobScheduler.Configuration
{
	public class CronSchedulerConfigurationElement : SchedulerConfigurationElement
	{
		[ConfigurationProperty("jobs", IsRequired = false)]
		public JobConfigurationElementCollection Jobs
		{
			get
			{
				// Falls back to an empty collection so callers can iterate without a null check.
				return (JobConfigurationElementCollection)(base["jobs"] ?? new JobConfigurationElementCollection());
			}
		}

		protected internal override NameValueCollection GetQuartzProperties()
		{
			NameValueCollection properties = base.GetQuartzProperties();
			properties.Add("quartz.scheduler.instanceName", "cron");
			return properties;
		}
	}
}
