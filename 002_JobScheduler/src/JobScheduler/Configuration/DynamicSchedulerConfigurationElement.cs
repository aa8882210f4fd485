/*
 * Configures the dynamic scheduler, naming its Quartz instance "dynamic" and having the job store
 * keep job data as string properties.
 */
using System.Web;
using System.Configuration;
using System.Collections.Specialized;

namespace Valbeto.JobScheduler.Configuration
{
	public class DynamicSchedulerConfigurationElement : SchedulerConfigurationElement
	{
		/// <summary>
		/// Read from config and Client by default, unlike the base, which reports Server;
		/// JobsApplication does not start a Client scheduler.
		/// </summary>
		[ConfigurationProperty("mode", IsRequired = false, DefaultValue = SchedulerMode.Client)]
		public override SchedulerMode Mode
		{
			get { return (SchedulerMode)base["mode"]; }
		}
		
		protected internal override NameValueCollection GetQuartzProperties()
		{
			NameValueCollection properties = base.GetQuartzProperties();
			properties.Add("quartz.scheduler.instanceName", "dynamic");
			properties.Add("quartz.jobStore.useProperties", "true");
			return properties;
		}
	}
}
