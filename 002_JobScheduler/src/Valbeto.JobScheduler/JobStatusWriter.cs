/*
 * Serves a job status report over HTTP, guarded by a shared key. Each request must carry Hash and
 * Ticks headers; the hash is checked against SHA-512 of the key plus the ticks, and requests older
 * than MaxRequestMinutes are refused. The reply is an HTML or JSON report on the scheduler's
 * "tasks" group: fire times, and last duration from JobStatus, plus currently executing jobs. It
 * is signed with Hash and Ticks headers computed over the key, body and timestamp.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using HttpServer;
using HttpServer.Headers;
using Quartz;

namespace Valbeto.JobScheduler
{
	public class JobStatusWriter
	{
		#region Members

		private readonly IScheduler _scheduler;
		private string _sharedKey;
		/// <summary>
		/// Age limit in minutes for a request's Ticks value; defaults to 2.
		/// </summary>
		private int _maxRequestMinutes = 2;

		#endregion

		#region Properties

		public bool RenderJson { get; set; }

		public int MaxRequestMinutes
		{
			get { return _maxRequestMinutes; }
			set { _maxRequestMinutes = value; }
		}

		#endregion

		#region Constructors

		public JobStatusWriter(string sharedKey, IScheduler scheduler)
		{
			_sharedKey = sharedKey;
			_scheduler = scheduler;
		}

		#endregion

		#region Methods

		public void OnRequest(Object sender, RequestEventArgs e)
		{
			// Verification runs first; if it throws, no body is written.
			VerifyRequest(e.Request);
			PrepareResponse(e.Response);
		}

		/*************************************************************************/

		private void PrepareResponse(HttpServer.IResponse response)
		{
			string messageBody = (RenderJson ? BuildJsonReport() : BuildHtmlReport());
			byte[] messageBodyData = Encoding.UTF8.GetBytes(messageBody);
			long messageTicks = DateTime.Now.Ticks;
			var sha512 = new SHA512Managed();
			// The string hashed is the key, then the body, then the tick count as decimal text; a
			// client must rebuild the same string to check the Hash header.
			byte[] messageHash = sha512.ComputeHash(Encoding.UTF8.GetBytes(_sharedKey + messageBody + messageTicks));
			response.Add(new StringHeader("Hash", Convert.ToBase64String(messageHash)));
			response.Add(new StringHeader("Ticks", messageTicks.ToString()));
			response.Connection.Type = ConnectionType.Close;
			response.Body.Write(messageBodyData, 0, messageBodyData.Length);
		}
		private void VerifyRequest(IRequest request)
		{
			string messageHash = (request.Headers["Hash"] as StringHeader).Value;
			long messageTicks = long.Parse((request.Headers["Ticks"] as StringHeader).Value);

			var sha512 = new SHA512Managed();
			// Ticks is parsed and then turned back into text before hashing, so the sender must
			// hash the plain decimal form of the number.
			byte[] computedHash = sha512.ComputeHash(Encoding.UTF8.GetBytes(_sharedKey + messageTicks));
			string computedHashString = Convert.ToBase64String(computedHash);

			if (messageHash.Equals(computedHashString) == false)
				throw new Exception("The request has been tampered with.");

			DateTime now = DateTime.Now;
			// Example: with the default of 2, a request stamped 10:00:00 is accepted until just
			// after 10:02:00, measured by this machine's local DateTime.Now.
			if (now.AddMinutes(MaxRequestMinutes * -1).Ticks > messageTicks)
				throw new Exception("The request from has expired.");
		}
		private string BuildJsonReport()
		{
			var builder = new StringBuilder(@"{ ""jobs"": [ ");
			// index puts a comma before every entry except the first, keeping the entries
			// comma-separated.
			int index = 0;

			foreach (string jobName in _scheduler.GetJobNames("tasks"))
			{
				var trigger = _scheduler.GetTrigger(jobName, "tasks");
				var status = JobStatus.GetJobStatus(jobName);

				builder.AppendFormat(@"{5}{{ ""name"" : ""{0}"", ""cron"" : ""{1}"", ""previousFireTime"" : ""{2}"", ""nextFireTime"" : ""{3}"", ""lastExecutionDuration"" : ""{4}"" }}",
					jobName,
					(trigger is CronTrigger ? ((CronTrigger)trigger).CronExpressionString : "--"),
					trigger.GetPreviousFireTimeUtc(),
					trigger.GetNextFireTimeUtc(),
					(status != null ? status.LastExecutionDuration.ToString() : "--"),
					(index > 0 ? ", " : string.Empty));
				index++;
			}

			builder.Append(@" ], ""currentlyExecutingJobs"" : [ ");
			index = 0;
			// Running time for each executing job is UTC now minus its fire time.
			foreach (JobExecutionContext executingJob in _scheduler.GetCurrentlyExecutingJobs())
			{
				builder.AppendFormat(@"{3}{{ ""name"" : ""{0}"", ""fireTime"" : ""{1}"", ""duration"" : ""{2}"" }}",
					executingJob.JobDetail.Name,
					executingJob.FireTimeUtc,
					DateTime.UtcNow.Subtract(executingJob.FireTimeUtc.Value),
					(index > 0 ? ", " : string.Empty));
				index++;
			}
			builder.Append(" ] }");

			return builder.ToString();
		}
		private string BuildHtmlReport()
		{
			var builder = new StringBuilder("<html><head><title>Job Status</title><body><h1>Job Status</h1><ul>");
			foreach (string jobName in _scheduler.GetJobNames("tasks"))
			{
				var trigger = _scheduler.GetTrigger(jobName, "tasks");
				var status = JobStatus.GetJobStatus(jobName);

				builder.AppendFormat("<li>{0}<br/>Cron Expresison: {1}<br/>Previous Fire Time: {2}<br/>Next Fire Time: {3}<br/>Last Execution Duration: {4}<br/><br/></li>",
					jobName,
					(trigger is CronTrigger ? ((CronTrigger)trigger).CronExpressionString : "--"),
					trigger.GetPreviousFireTimeUtc(),
					trigger.GetNextFireTimeUtc(),
					(status != null ? status.LastExecutionDuration.ToString() : "--"));
			}

			builder.Append("</ul><h2>Currently Executing Jobs</h2><ul>");
			foreach (JobExecutionContext executingJob in _scheduler.GetCurrentlyExecutingJobs())
			{
				builder.AppendFormat("<li>{0}<br/>Started Executing: {1}<br/>Duration: {2}<br/><br/></li>", executingJob.JobDetail.Name, executingJob.FireTimeUtc, DateTime.UtcNow.Subtract(executingJob.FireTimeUtc.Value));
			}

			builder.Append("</ul></body></html>");

			return builder.ToString();
		}

		#endregion
	}
}
