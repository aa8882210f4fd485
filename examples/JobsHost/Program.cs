using System;
using System.Collections.Generic;
using Quartz;
using Valbeto.JobScheduler;
using Valbeto.JobScheduler.Caching;

namespace JobsHost
{
	/// <summary>
	/// Does a host application's part: starts JobsManager from the jobs section of App.config,
	/// schedules the example job once for each command-line argument, and stops on Enter.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			JobsManager.Start();

			foreach (string arg in args)
				Console.WriteLine("Scheduled one-time job " + JobsManager.Schedule<ExampleJob>(new Dictionary<string, string> { { "data", arg } }));

			Console.WriteLine("Press Enter to stop.");
			Console.ReadLine();

			JobsManager.Stop();
		}
	}

	/// <summary>
	/// Prints the data it got, and what it put into and read back from a QuartzContextCache.
	/// </summary>
	public class ExampleJob : IJob
	{
		public void Execute(JobExecutionContext context)
		{
			foreach (KeyValuePair<string, object> entry in context.JobDetail.JobDataMap)
				Console.WriteLine("[{0}] {1} = {2}", context.JobDetail.Name, entry.Key, entry.Value);

			QuartzContextCache cache = new QuartzContextCache();
			string value = "put at " + DateTime.Now.ToString("HH:mm:ss.fff");
			cache.Put("example", value, null, TimeSpan.FromMinutes(1));
			Console.WriteLine("[{0}] cache: put '{1}', read back '{2}'", context.JobDetail.Name, value, cache.Get("example"));
		}
	}
}
