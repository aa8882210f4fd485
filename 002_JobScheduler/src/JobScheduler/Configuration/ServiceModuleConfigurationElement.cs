/*
 * Names one module or listener by the type name later passed to Type.GetType.
 */
using System;
using System.Web;
using System.Configuration;

namespace Valbeto.JobScheduler.Configuration
{
	public class ServiceModuleConfigurationElement : ConfigurationElement
	{
		[ConfigurationProperty("type", IsRequired = true)]
		public string Type
		{
			get
			{
				return this["type"] as string;
			}
		}
	}
}
