/*
 * Shared scheduler settings for the cron and dynamic schedulers: thread pool size, job store,
 * status service, and the type names of modules and global job and trigger listeners.
 * GetQuartzProperties turns them into the name/value collection given to StdSchedulerFactory.
 * Subclasses call it first and then add their own instance name and extras. Optional child
 * elements fall back to fresh defaults, so callers need not check for null.
 */
using Quartz.Impl.AdoJobStore;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Web;

namespace Valbeto.JobScheduler.Configuration
{
	public class SchedulerConfigurationElement : ConfigurationElement
	{
		[ConfigurationProperty("threadPoolSize", IsRequired = false, DefaultValue = 10)]
		public int ThreadPoolSize
		{
			get
			{
				return (int)base["threadPoolSize"];
			}
		}

		[ConfigurationProperty("jobstore", IsRequired = false)]
		public JobStoreConfigurationElement JobStore
		{
			get
			{
				return (JobStoreConfigurationElement)(base["jobstore"] ?? new JobStoreConfigurationElement());
			}
		}

		[ConfigurationProperty("statusService", IsRequired = false)]
		public StatusServiceConfigurationElement StatusService
		{
			get
			{
				return (StatusServiceConfigurationElement)(base["statusService"] ?? new StatusServiceConfigurationElement());
			}
		}

		[ConfigurationProperty("modules", IsRequired = false)]
		public ServiceModuleConfigurationElementCollection Modules
		{
			get
			{
				return (ServiceModuleConfigurationElementCollection)(base["modules"] ?? new ServiceModuleConfigurationElementCollection());
			}
		}

		[ConfigurationProperty("jobListeners", IsRequired = false)]
		public ServiceModuleConfigurationElementCollection JobListeners
		{
			get
			{
				return (ServiceModuleConfigurationElementCollection)(base["jobListeners"] ?? new ServiceModuleConfigurationElementCollection());
			}
		}

		[ConfigurationProperty("triggerListeners", IsRequired = false)]
		public ServiceModuleConfigurationElementCollection TriggerListeners
		{
			get
			{
				return (ServiceModuleConfigurationElementCollection)(base["triggerListeners"] ?? new ServiceModuleConfigurationElementCollection());
			}
		}

		/// <summary>
		/// The base element always reports Server, so the cron scheduler is always started; only
		/// the dynamic element overrides this.
		/// </summary>
		public virtual SchedulerMode Mode
		{
			get { return SchedulerMode.Server; }
		}

		protected internal virtual NameValueCollection GetQuartzProperties()
		{
			NameValueCollection properties = new NameValueCollection();

			// With the defaults this yields a thread count of 10 and the JobStoreTX store type.
			properties.Add("quartz.threadPool.threadCount", ThreadPoolSize.ToString());
			properties.Add("quartz.jobStore.type", JobStore.Type);

			if (JobStore.EnableClustering)
			{
				properties.Add("quartz.jobStore.clustered", "true");
				// AUTO lets Quartz generate a distinct instance id for each clustered node.
				properties.Add("quartz.scheduler.instanceId", "AUTO");

				// setting this to ROWLOCK should reduce the scope of locking to the appropriate records in the database,
				// fixing database deadlock issues.
				properties.Add("quartz.jobStore.selectWithLockSQL", "SELECT * FROM {0}LOCKS ROWLOCK WHERE LOCK_NAME= @lockName");
			}

			// The in-memory store needs no database, so the delegate, table prefix and data source
			// are set only for other store types. The test is a case-sensitive substring match on
			// the type name.
			if(!JobStore.Type.Contains("RAMJobStore"))
			{
				properties.Add("quartz.jobStore.driverDelegateType", JobStore.DelegateType);
				properties.Add("quartz.jobStore.tablePrefix", JobStore.TablePrefix);
				// All database settings hang off a single data source named "ds".
				properties.Add("quartz.jobStore.dataSource", "ds");
				properties.Add("quartz.dataSource.ds.provider", JobStore.DataSourceProvider);

				// check for named connection string first
				if (!String.IsNullOrEmpty(JobStore.ConnectionStringName))
				{
					ConnectionStringSettings connectionStrings = ConfigurationManager.ConnectionStrings[JobStore.ConnectionStringName];
	
					if (connectionStrings == null)
					{
						// Thrown when the named entry is missing, so startup fails with the
						// offending name instead of continuing without a connection string.
						throw new InvalidConfigurationException(string.Format("Connection string not found: {0}.  Check that the connection string name in tasks.config matches one in connectionStrings.config.", JobStore.ConnectionStringName));
					}

					properties.Add("quartz.dataSource.ds.connectionString", connectionStrings.ConnectionString);
				}
				else
				{
					// Without a name, the inline ConnectionString attribute is passed on as it is.
					properties.Add("quartz.dataSource.ds.connectionString", JobStore.ConnectionString);
				}
			}

			return properties;
		}
	}
}
