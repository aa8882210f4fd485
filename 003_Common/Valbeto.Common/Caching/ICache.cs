/*
 * Declares a cache contract with removal by tags, and the CacheScope flags that place an entry in
 * the HTTP request, the process, or both.
 */
using System;

namespace Valbeto.Caching
{
	[Flags]
	public enum CacheScope
	{
		Context = 1,
		Process = 2,
		All = Context | Process
	}

	public interface ICache
	{
		void Clear();

		object Get(string key);

		void Put(string key, object value, string[] tags, TimeSpan timeout);

		void Remove(string key);

		void RemoveByTags(string[] tags);

		CacheScope GetScope();
	}

	public interface ICacheAssignable
	{
	}
}
