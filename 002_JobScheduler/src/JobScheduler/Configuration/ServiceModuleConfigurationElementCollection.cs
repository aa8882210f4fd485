/*
 * Collection of type-name elements for modules, job listeners and trigger listeners, keyed by type
 * name and using the default add, remove and clear tags.
 */
using System;
using System.Web;
using System.Configuration;

namespace Valbeto.JobScheduler.Configuration
{
	public class ServiceModuleConfigurationElementCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new ServiceModuleConfigurationElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((ServiceModuleConfigurationElement)element).Type;
		}
	}
}
