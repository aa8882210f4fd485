/*
 * Holds the job store settings that SchedulerConfigurationElement turns into Quartz properties.
 * The defaults select the ADO.NET transactional store with the SQL Server delegate, a QRTZ_ table
 * prefix and the SqlServer-20 provider, with clustering off.
 */
using System;
using System.Web;
using System.Configuration;
using Quartz.Impl.AdoJobStore;

namespace Valbeto.JobScheduler.Configuration
{
	public class JobStoreConfigurationElement : ConfigurationElement
	{
		[ConfigurationProperty("type", IsRequired = false, DefaultValue = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz")]
		public string Type
		{
			get
			{
				// Stores whose type name contains "RAMJobStore" get no database settings; any
				// other store also receives the delegate, table prefix and data source values.
				return this["type"] as string;
			}
		}

		[ConfigurationProperty("enableClustering", IsRequired = false, DefaultValue = false)]
		public bool EnableClustering
		{
			get
			{
				return (bool)this["enableClustering"];
			}
		}

		[ConfigurationProperty("delegateType", IsRequired = false, DefaultValue = "Quartz.Impl.AdoJobStore.SqlServerDelegate, Quartz")]
		public string DelegateType
		{
			get
			{
				return this["delegateType"] as string;
			}
		}

		[ConfigurationProperty("tablePrefix", IsRequired = false, DefaultValue = "QRTZ_")]
		public string TablePrefix
		{
			get
			{
				return this["tablePrefix"] as string;
			}
		}

		/// <summary>
		/// When set, this name is looked up in the connection strings section and takes precedence
		/// over ConnectionString.
		/// </summary>
		[ConfigurationProperty("connectionStringName", IsRequired = false)]
		public string ConnectionStringName
		{
			get
			{
				return this["connectionStringName"] as string;
			}
		}

		[ConfigurationProperty("connectionString", IsRequired = false)]
		public string ConnectionString
		{
			get
			{
				return this["connectionString"] as string;
			}
		}

		[ConfigurationProperty("dataSourceProvider", IsRequired = false, DefaultValue = "SqlServer-20")]
		public string DataSourceProvider
		{
			get
			{
				return this["dataSourceProvider"] as string;
			}
		}
	}
}
