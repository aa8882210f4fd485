/*
 * Describes one configured job: its type name, cron schedule, trigger priority, misfire choice,
 * and the key/value settings that CronJobsApplication copies into the job data map.
 */
using System;
using System.Web;
using System.Configuration;

namespace Valbeto.JobScheduler.Configuration
{
	public class JobConfigurationElement : ConfigurationElement
	{
		[ConfigurationProperty("schedule", IsRequired = true)]
		public string Schedule
		{
			get
			{
				// A missing value reads as an empty string, not null.
				return (string)this["schedule"] ?? String.Empty;
			}
		}

		[ConfigurationProperty("type", IsRequired = true)]
		public string Type
		{
			get
			{
				return (string)this["type"] ?? String.Empty;
			}
		}

		[ConfigurationProperty("priority", IsRequired = false, DefaultValue = 5)]
		public int Priority
		{
			get
			{
				return (int)this["priority"];
			}
		}

		/// <summary>
		/// True maps to the cron do-nothing misfire rule, and false maps to firing once now.
		/// </summary>
		[ConfigurationProperty("skipIfMissed", IsRequired = false, DefaultValue = true)]
		public bool SkipIfMissed
		{
			get
			{
				return (bool)this["skipIfMissed"];
			}
		}

		[ConfigurationProperty("settings", IsRequired = false)]
		public KeyValueConfigurationCollection Settings
		{
			get
			{
				return (KeyValueConfigurationCollection)this["settings"];
			}
		}
	}
}
