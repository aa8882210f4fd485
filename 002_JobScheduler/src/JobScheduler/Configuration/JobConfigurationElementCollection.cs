/*
 * Holds the job elements keyed by job type name, which CronJobsApplication also uses as the job
 * and trigger name.
 */
using System;
using System.Web;
using System.Configuration;

namespace Valbeto.JobScheduler.Configuration
{
	public class JobConfigurationElementCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new JobConfigurationElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((JobConfigurationElement)element).Type;
		}

		public override ConfigurationElementCollectionType CollectionType
		{
			get
			{
				// BasicMap lets entries appear directly as job elements, without add, remove or
				// clear tags.
				return ConfigurationElementCollectionType.BasicMap;
			}
		}

		protected override string ElementName
		{
			get
			{
				return "job";
			}
		}
	}
}
