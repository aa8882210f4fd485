/*
 * Implements the cache interface on top of a per-job dictionary held by
 * QuartzContextCacheJobListener, so values live only while the current Quartz job runs on this
 * thread. Every operation first fetches that dictionary; when none is registered, Get returns null
 * and the other calls do nothing.
 */
using System;
using System.Collections.Generic;

using Valbeto.Caching;
using Quartz;

namespace Valbeto.JobScheduler.Caching
{
	public class QuartzContextCache : ICache, ICacheAssignable
	{
		#region Public methods

		public void Clear()
		{
			Dictionary<string, object> cache = this.GetCache();

			if(cache != null)
				cache.Clear();			
		}

		public object Get(string key)
		{
			object cacheObj = null;

			Dictionary<string, object> cache = this.GetCache();

			if(cache != null)
				cache.TryGetValue(key, out cacheObj);

			return cacheObj;
		}

		public void Put(string key, object value, string[] tags, TimeSpan timeout)
		{
			Dictionary<string, object> cache = this.GetCache();

			if(cache != null)
				cache[key] = value;
		}

		public void Remove(string key)
		{
			Dictionary<string, object> cache = this.GetCache();

			if(cache != null)
				cache.Remove(key);
		}

		/// <summary>
		/// Entries carry no tags, so this empties the whole cache of the current job.
		/// </summary>
		public void RemoveByTags(string[] tags)
		{
			this.Clear();
		}

		public CacheScope GetScope()
		{
			return CacheScope.Context;
		}

		#endregion
		
		#region Private methods
		
		private Dictionary<string, object> GetCache()
		{
			return QuartzContextCacheJobListener.GetCache();
		}

		#endregion
	}
}
