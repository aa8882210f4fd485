/*
 * Exercises JobsManager and its hosting and configuration types end to end. The tests cover
 * starting and stopping the cron and dynamic schedulers, configured and one-off jobs, the signed
 * HTTP status service on a local port, scheduler modules, listeners, the per-run context cache and
 * the Quartz properties built from a jobs section. Most tests call JobsManager.Start and rely on
 * Dispose to stop it afterwards. Static job counters carry over between tests, so assertions
 * compare against values read at the start of each test. Conditions that can be checked are polled
 * through Wait.Until instead of fixed sleeps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Common.Logging;
using Common.Logging.Simple;
using Quartz;
using Quartz.Impl.AdoJobStore;
using Valbeto.JobScheduler;
using Valbeto.JobScheduler.Caching;
using Valbeto.JobScheduler.Configuration;
using Valbeto.JobScheduler.Hosting;
using Xunit;

namespace Backend.Tests
{
	public class JobsManagerTests : IDisposable
	{
		/// <summary>
		/// The trigger and the job status of the cron job are looked up by the job's
		/// assembly-qualified type name, and the status report shows that same name.
		/// </summary>
		private const string CronJobName = "Backend.Tests.CronJob, Backend.Tests";

		/// <summary>
		/// xUnit builds a new instance for each test and disposes it afterwards. Every test
		/// therefore ends with both schedulers stopped, even after a failed assertion, and Stop is
		/// also called in tests that never started anything.
		/// </summary>
		public void Dispose()
		{
			JobsManager.Stop();
		}

		[Fact]
		public void StartBuildsBothSchedulersAndStopShutsThemDown()
		{
			// Both getters can be null here only because Dispose stopped the schedulers of the
			// previous test.
			Assert.Null(JobsManager.GetScheduler());
			Assert.Null(JobsManager.GetDynamicScheduler());

			JobsManager.Start();
			Assert.Equal("cron", JobsManager.GetScheduler().SchedulerName);
			Assert.Equal("dynamic", JobsManager.GetDynamicScheduler().SchedulerName);
			// Waiting for a run shows that the cron scheduler actually fires jobs, not merely that
			// it was built.
			Assert.True(Wait.Until(() => CronJob.Runs > 0));

			JobsManager.Stop();
			Assert.Null(JobsManager.GetScheduler());
			Assert.Null(JobsManager.GetDynamicScheduler());
			// After Stop the status listener is gone too, so the request fails at connection level
			// instead of getting an HTTP error response.
			Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => RequestStatus("test-key", DateTime.Now.Ticks)).Status);
			// Runs is sampled and checked again after 1.5 s. With the every-second schedule, a
			// scheduler still running would have fired at least once in that window.
			int runs = CronJob.Runs;
			System.Threading.Thread.Sleep(1500);
			Assert.Equal(runs, CronJob.Runs);
		}

		[Fact]
		public void CronJobRunsOnItsScheduleWithItsSettingsPriorityAndMisfireRule()
		{
			JobsManager.Start();
			int runs = CronJob.Runs;

			// The schedule fires every second, so two more runs fit in 4000 ms. The count is read
			// first because earlier tests already advanced the static counter.
			Assert.True(Wait.Until(() => CronJob.Runs >= runs + 2, 4000));
			Assert.Equal("from config", CronJob.Setting);
			// Triggers are in the "tasks" group. The expected priority 7 and fire-once-now misfire
			// rule are those the test configuration sets for this job.
			Trigger trigger = JobsManager.GetScheduler().GetTrigger(CronJobName, "tasks");
			Assert.Equal("* * * * * ?", ((CronTrigger)trigger).CronExpressionString);
			Assert.Equal(7, trigger.Priority);
			Assert.Equal(MisfireInstruction.CronTrigger.FireOnceNow, trigger.MisfireInstruction);
		}

		[Fact]
		public void OneTimeJobsRunOnceWithTheirData()
		{
			JobsManager.Start();
			// Data is static and shared across tests, so it is cleared under the same lock that
			// OneTimeJob.Execute takes.
			lock (OneTimeJob.Data)
				OneTimeJob.Data.Clear();

			// One job runs at once and the other a second later, which fixes the expected order as
			// "now" then "later".
			JobsManager.Schedule<OneTimeJob>(new Dictionary<string, string> { { "data", "now" } });
			JobsManager.Schedule<OneTimeJob>(DateTime.UtcNow.AddSeconds(1), new Dictionary<string, string> { { "data", "later" } });

			Assert.True(Wait.Until(() => OneTimeJob.Data.Count == 2));
			Assert.Equal(new[] { "now", "later" }, OneTimeJob.Data);
			// Finding still two entries after another 1.2 s shows that neither job fired a second
			// time.
			System.Threading.Thread.Sleep(1200);
			Assert.Equal(2, OneTimeJob.Data.Count);
		}

		[Fact]
		public void OneTimeJobsInClientModeAreStoredAndNotRun()
		{
			// In Client mode the dynamic application is expected to build no local scheduler, so
			// jobs can be stored but nothing executes them here.
			JobsConfigurationSection section = XmlJobsSection.Parse("<jobs><dynamic mode=\"Client\"><jobstore type=\"Quartz.Simpl.RAMJobStore, Quartz\" /></dynamic></jobs>");
			SectionDynamicApplication application = new SectionDynamicApplication(section.Dynamic);
			RuntimeHost host = new RuntimeHost(new RuntimeConfiguration(application));
			host.Start();
			try
			{
				lock (OneTimeJob.Data)
					OneTimeJob.Data.Clear();

				Assert.Null(application.Scheduler);
				// Each RuntimeHost gets its own Id, even for the same application.
				Assert.NotEqual(host.Id, new RuntimeHost(new RuntimeConfiguration(application)).Id);
				// JobsManager was not started in this test, yet Schedule is expected to accept the
				// job and leave it unrun.
				JobsManager.Schedule<OneTimeJob>(new Dictionary<string, string> { { "data", "client" } });

				System.Threading.Thread.Sleep(1500);
				Assert.Empty(OneTimeJob.Data);
			}
			finally
			{
				// Stopping in finally keeps the host from outliving a failed assertion and
				// disturbing later tests.
				host.Stop();
			}
		}

		[Fact]
		public void StatusServiceAnswersASignedRequestWithASignedReport()
		{
			JobsManager.Start();
			// The report needs a recorded execution of the cron job, hence the wait before asking
			// for it.
			Assert.True(Wait.Until(() => JobStatus.GetJobStatus(CronJobName) != null));

			// The current ticks are both sent and hashed, giving the server a fresh timestamp to
			// check.
			HttpWebResponse response = RequestStatus("test-key", DateTime.Now.Ticks);
			string body = new StreamReader(response.GetResponseStream()).ReadToEnd();

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Contains("\"name\" : \"" + CronJobName + "\", \"cron\" : \"* * * * * ?\"", body);
			// After the wait a run has been recorded, so the duration must not be shown as "--".
			Assert.DoesNotContain("\"lastExecutionDuration\" : \"--\"", body);
			Assert.Contains("\"currentlyExecutingJobs\"", body);
			// The response is signed like the request: SHA-512 over key, body and the response's
			// Ticks header, Base64-encoded.
			Assert.Equal(Hash("test-key" + body + response.Headers["Ticks"]), response.Headers["Hash"]);
		}

		[Fact]
		public void TheStatusOfAJobThatThrowsSaysItErrored()
		{
			// A cron-only section with the in-memory store, a local-only status service and one
			// job scheduled every second that always throws.
			JobsConfigurationSection section = XmlJobsSection.Parse("<jobs><cron><jobstore type=\"Quartz.Simpl.RAMJobStore, Quartz\" /><statusService enabled=\"true\" localOnly=\"true\" />" +
				"<jobs><job schedule=\"* * * * * ?\" type=\"Backend.Tests.FailingJob, Backend.Tests\" /></jobs></cron></jobs>");
			RuntimeHost host = new RuntimeHost(new RuntimeConfiguration(new SectionCronApplication(section.Cron)));
			host.Start();
			try
			{
				Assert.True(Wait.Until(() => JobStatus.GetJobStatus("Backend.Tests.FailingJob, Backend.Tests") != null));
				// The scheduler is expected to catch the job's exception and record it in the
				// job's status instead of failing.
				Assert.True(JobStatus.GetJobStatus("Backend.Tests.FailingJob, Backend.Tests").LastExecutionErrored);
			}
			finally
			{
				host.Stop();
			}
		}

		[Fact]
		public void StatusServiceGivesNoReportForAWrongOrExpiredRequest()
		{
			JobsManager.Start();

			// One request uses the wrong key; the other is signed correctly but stamped three
			// minutes in the past.
			WebException wrong = Assert.Throws<WebException>(() => RequestStatus("other-key", DateTime.Now.Ticks));
			WebException expired = Assert.Throws<WebException>(() => RequestStatus("test-key", DateTime.Now.AddMinutes(-3).Ticks));

			// Both are refused with HTTP 500, and the wrong-key response carries an empty body, so
			// no part of the report is returned.
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)wrong.Response).StatusCode);
			Assert.Equal(0, wrong.Response.ContentLength);
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)expired.Response).StatusCode);
		}

		[Fact]
		public void SchedulerModulesGetStartupAndShutdown()
		{
			// Counters are read first because these statics keep values from earlier tests. Start
			// must raise one startup and no shutdown.
			int startups = CountingModule.Startups, shutdowns = CountingModule.Shutdowns;

			JobsManager.Start();
			Assert.Equal(startups + 1, CountingModule.Startups);
			Assert.Equal(shutdowns, CountingModule.Shutdowns);

			JobsManager.Stop();
			Assert.Equal(shutdowns + 1, CountingModule.Shutdowns);
		}

		[Fact]
		public void TriggerListenersAreGlobalAndOneThatCannotBeCreatedIsSkippedAndLogged()
		{
			// Replacing the global Common.Logging adapter captures the error logged while
			// listeners are created.
			CapturingLoggerFactoryAdapter adapter = new CapturingLoggerFactoryAdapter();
			LogManager.Adapter = adapter;
			lock (RecordingTriggerListener.Fired)
				RecordingTriggerListener.Fired.Clear();

			JobsManager.Start();

			// The recording listener sees the cron job's trigger fire without being attached to
			// it, so it was registered globally. The listener type that cannot be loaded is logged
			// and skipped, and Start still succeeds.
			Assert.True(Wait.Until(() => RecordingTriggerListener.Fired.Contains(CronJobName)));
			Assert.Contains(adapter.LoggerEvents, e => e.Level == LogLevel.Error && e.RenderedMessage.Contains("Skipping listener 'Backend.Tests.NoSuchListener"));
		}

		[Fact]
		public void AnUnknownJobListenerTypeStopsTheStartAndAFailedStartCanBeRetried()
		{
			// Unlike an unknown trigger listener, an unknown job listener type makes Start throw,
			// with a message naming the type.
			JobsConfigurationSection section = XmlJobsSection.Parse("<jobs><cron><jobstore type=\"Quartz.Simpl.RAMJobStore, Quartz\" /><jobListeners><add type=\"Backend.Tests.NoSuchListener, Backend.Tests\" /></jobListeners></cron></jobs>");
			SectionCronApplication application = new SectionCronApplication(section.Cron);
			try
			{
				RuntimeHost host = new RuntimeHost(new RuntimeConfiguration(application));
				NullReferenceException error = Assert.Throws<NullReferenceException>(() => host.Start());
				Assert.Contains("Unable to load job listener of type 'Backend.Tests.NoSuchListener", error.Message);

				// the failed start leaves the host stopped: a later start tries again
				Assert.Throws<NullReferenceException>(() => host.Start());
			}
			finally
			{
				// Shutdown runs on the section even though Start failed, so nothing is left for
				// later tests.
				application.Stop();
			}
		}

		[Fact]
		public void ContextCacheKeepsWhatAJobPutsUntilTheRunEnds()
		{
			JobsManager.Start();
			int runs = CronJob.Runs;
			// Waiting for two runs guarantees at least one complete run has stored and read back
			// its cache value.
			Assert.True(Wait.Until(() => CronJob.Runs >= runs + 2, 4000));

			// Within a run the value put is readable again. Each run still starts with nothing
			// cached, so the previous run's "run" entry is gone.
			Assert.NotNull(CronJob.CachedAfterPut);
			Assert.Null(CronJob.CachedAtStart);

			// Outside any job execution Put keeps nothing, so Get returns null.
			QuartzContextCache outside = new QuartzContextCache();
			outside.Put("run", "outside", null, TimeSpan.FromMinutes(1));
			Assert.Null(outside.Get("run"));
		}

		[Fact]
		public void QuartzPropertiesComeFromConfiguration()
		{
			// The cron store names a connection string and turns on clustering; the dynamic store
			// is the in-memory type.
			JobsConfigurationSection section = XmlJobsSection.Parse(
				"<jobs><cron threadPoolSize=\"3\"><jobstore enableClustering=\"true\" connectionStringName=\"QuartzDb\" tablePrefix=\"T_\" /></cron>" +
				"<dynamic><jobstore type=\"Quartz.Simpl.RAMJobStore, Quartz\" /></dynamic></jobs>");

			NameValueCollection cron = section.Cron.GetQuartzProperties();
			NameValueCollection dynamic = section.Dynamic.GetQuartzProperties();

			Assert.Equal("3", cron["quartz.threadPool.threadCount"]);
			Assert.Equal("cron", cron["quartz.scheduler.instanceName"]);
			// Naming a connection string is expected to select the ADO store with the SQL Server
			// delegate and provider. Clustering brings instanceId AUTO, and the connection string
			// value comes from the QuartzDb entry of the test configuration.
			Assert.Equal("Quartz.Impl.AdoJobStore.JobStoreTX, Quartz", cron["quartz.jobStore.type"]);
			Assert.Equal("true", cron["quartz.jobStore.clustered"]);
			Assert.Equal("AUTO", cron["quartz.scheduler.instanceId"]);
			Assert.Equal("T_", cron["quartz.jobStore.tablePrefix"]);
			Assert.Equal("Quartz.Impl.AdoJobStore.SqlServerDelegate, Quartz", cron["quartz.jobStore.driverDelegateType"]);
			Assert.Equal("SqlServer-20", cron["quartz.dataSource.ds.provider"]);
			Assert.Equal("Server=db;Database=quartz", cron["quartz.dataSource.ds.connectionString"]);
			Assert.Equal("dynamic", dynamic["quartz.scheduler.instanceName"]);
			// The in-memory store gets no data source properties.
			Assert.Null(dynamic["quartz.dataSource.ds.connectionString"]);
		}

		[Fact]
		public void AMissingConnectionStringNameIsAConfigurationError()
		{
			// No connection string named Missing exists. Parsing still succeeds, and the error
			// appears only when the properties are built.
			JobsConfigurationSection section = XmlJobsSection.Parse("<jobs><cron><jobstore connectionStringName=\"Missing\" /></cron></jobs>");

			InvalidConfigurationException error = Assert.Throws<InvalidConfigurationException>(() => section.Cron.GetQuartzProperties());
			Assert.Contains("Connection string not found: Missing.", error.Message);
		}

		/// <summary>
		/// Builds a request the way the service expects it: header Hash holds SHA-512 of the key
		/// followed by the decimal ticks, and header Ticks holds the ticks. GetResponse throws
		/// WebException on error statuses and refused connections, which the callers assert on.
		/// </summary>
		private static HttpWebResponse RequestStatus(string key, long ticks)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:48089/");
			request.Headers["Hash"] = Hash(key + ticks);
			request.Headers["Ticks"] = ticks.ToString();
			return (HttpWebResponse)request.GetResponse();
		}

		/// <summary>
		/// Hashes the UTF-8 bytes with SHA-512 and returns them Base64-encoded; the same form
		/// checks the response's signature.
		/// </summary>
		private static string Hash(string text)
		{
			using (SHA512 sha = SHA512.Create())
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}
	}
}
