/*
 * Settings for the optional job status service. When it is enabled, JobsApplication adds a status
 * job listener and, unless LocalOnly is set, serves status over HTTP.
 */
using System.Web;
using System.Configuration;

namespace Valbeto.JobScheduler.Configuration
{
	public class StatusServiceConfigurationElement : ConfigurationElement
	{
		[ConfigurationProperty("enabled", IsRequired = false, DefaultValue = false)]
		public bool Enabled
		{
			get
			{
				return (bool)this["enabled"];
			}
		}

		/// <summary>
		/// "any", in any letter case, binds to all interfaces; any other value must parse as an IP
		/// address.
		/// </summary>
		[ConfigurationProperty("address", IsRequired = false, DefaultValue = "any")]
		public string Address
		{
			get
			{
				return this["address"] as string;
			}
		}

		[ConfigurationProperty("port", IsRequired = false, DefaultValue = 8089)]
		public int Port
		{
			get
			{
				return (int)this["port"];
			}
		}

		/// <summary>
		/// The Json and MaxRequestMinutes values are copied onto the JobStatusWriter.
		/// </summary>
		[ConfigurationProperty("json", IsRequired = false, DefaultValue = true)]
		public bool Json
		{
			get
			{
				return (bool)this["json"];
			}
		}

		[ConfigurationProperty("sharedkey", IsRequired = false, DefaultValue = "SHARED-KEY-PLACEHOLDER")]
		public string SharedKey
		{
			get
			{
				return this["sharedkey"] as string;
			}
		}

		[ConfigurationProperty("maxrequestminutes", IsRequired = false, DefaultValue = 2)]
		public int MaxRequestMinutes
		{
			get
			{
				return (int)this["maxrequestminutes"];
			}
		}

		[ConfigurationProperty("localOnly", IsRequired = false, DefaultValue = false)]
		public bool LocalOnly
		{
			get
			{
				return (bool)this["localOnly"];
			}
		}
	}
}
