/*
 * Keeps values at two levels: the current HTTP request's Items and a process-wide dictionary in
 * which each value has an expiry time. Get checks the request first and then the process, and
 * removes an expired process entry when it finds one. Put writes to each level that the scope
 * flags select.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Valbeto.Caching
{
	public class Cache
	{
		#region Private members

		private static readonly object _syncObj = new object();

		/// <summary>
		/// Static, so every Cache instance shares it. It maps each key to its value and its expiry
		/// in UTC, and it is only read or written while holding _syncObj.
		/// </summary>
		private static readonly Dictionary<string, KeyValuePair<object, DateTime>> _processCache = new Dictionary<string, KeyValuePair<object, DateTime>>();

		#endregion

		#region Public members

		public static readonly TimeSpan NoTimeout = TimeSpan.MaxValue;

		public object Get(string key, CacheScope scope)
		{
			// A key that is present wins even when the value stored under it is null, so a null
			// stored for the request hides a live process entry.
			if ((scope & CacheScope.Context) == CacheScope.Context && HttpContext.Current != null && HttpContext.Current.Items.Contains(key))
				return HttpContext.Current.Items[key];

			if ((scope & CacheScope.Process) == CacheScope.Process)
			{
				lock (_syncObj)
				{
					KeyValuePair<object, DateTime> entry;

					if (_processCache.TryGetValue(key, out entry))
					{
						// An entry is live only while its expiry is later than now. An expired
						// entry stays in the dictionary until a Get for its key reaches this
						// point.
						if (entry.Value > DateTime.UtcNow)
							return entry.Key;

						_processCache.Remove(key);
					}
				}
			}

			return null;
		}

		public void Put(string key, object value, TimeSpan timeout, string[] tags, CacheScope scope)
		{
			if ((scope & CacheScope.Context) == CacheScope.Context && HttpContext.Current != null)
				HttpContext.Current.Items[key] = value;

			if ((scope & CacheScope.Process) == CacheScope.Process)
			{
				// NoTimeout becomes DateTime.MaxValue because adding TimeSpan.MaxValue to now
				// would throw ArgumentOutOfRangeException. Request-level entries have no expiry;
				// they end with the request.
				DateTime expires = (timeout == NoTimeout ? DateTime.MaxValue : DateTime.UtcNow.Add(timeout));

				lock (_syncObj)
				{
					_processCache[key] = new KeyValuePair<object, DateTime>(value, expires);
				}
			}
		}

		#endregion
	}
}
