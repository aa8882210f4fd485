/*
 * Keeps one string-keyed dictionary per Quartz worker thread for the length of a job run, and that
 * dictionary is the storage behind QuartzContextCache. As a job listener it creates a fresh
 * dictionary when a job is about to run. It drops that dictionary when the job finishes or is
 * vetoed, keyed each time by the current QuartzThread. All access to the shared static map goes
 * through one lock.
 */
using System;
using System.Collections.Generic;
using Common.Logging;
using Quartz;

namespace Valbeto.JobScheduler.Caching
{
	public class QuartzContextCacheJobListener : IJobListener
	{
		#region Private methods

		private static readonly object _syncObj = new object();
		
		private static readonly IDictionary<QuartzThread, Dictionary<string, object>> _jobCaches = new Dictionary<QuartzThread, Dictionary<string, object>>(new QuartzThreadEqualityComparer());
		
		#region QuartzThread Equality Comparer

		/// <summary>
		/// Threads are compared by their ToString text, so two QuartzThread instances with the same
		/// text share one cache entry.
		/// </summary>
		private sealed class QuartzThreadEqualityComparer : IEqualityComparer<QuartzThread>
		{
			public bool Equals(QuartzThread x, QuartzThread y)
			{
				return x.ToString().Equals(y.ToString());
			}

			public int GetHashCode(QuartzThread obj)
			{
				return obj.ToString().GetHashCode();
			}
		
		}
		
		#endregion
		
		private static void Register(QuartzThread thread)
		{
			lock(_syncObj)
			{
				// Assigning rather than adding replaces any dictionary left on this thread instead
				// of throwing on a duplicate key.
				_jobCaches[thread] = new Dictionary<string, object>();
			}
		}

		private static void Unregister(QuartzThread thread)
		{
			lock(_syncObj)
			{
				_jobCaches.Remove(thread);
			}
		}
		
		#endregion
		
		#region Public properties and methods

		public string Name
		{
			get { return "QuartzContextCacheJobListener"; }
		}

		public void JobToBeExecuted(JobExecutionContext context)
		{
			QuartzThread qt = QuartzThread.Current();
			if(qt != null)
				Register(qt);
		}

		public void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException)
		{
			QuartzThread qt = QuartzThread.Current();
			if(qt != null)
				Unregister(qt);
		}

		public void JobExecutionVetoed(JobExecutionContext context)
		{
			QuartzThread qt = QuartzThread.Current();
			if(qt != null)
				Unregister(qt);
		}

		/// <summary>
		/// Returns null outside a job run, or when no QuartzThread is current.
		/// </summary>
		public static Dictionary<string, object> GetCache()
		{
			QuartzThread qt = QuartzThread.Current();
			Dictionary<string, object> obj = null;
			
			if(qt != null)
			{
				lock(_syncObj)
				{
					_jobCaches.TryGetValue(qt, out obj);
				}
			}
			return obj;
		}
		#endregion
	}
}
