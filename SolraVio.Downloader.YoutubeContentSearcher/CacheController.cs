/*
 * Passes a cache-clear request on to every ICacheble object given at construction, in list order,
 * and rejects a null list up front.
 */
using System;
using System.Collections.Generic;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class CacheController
	{
		private List<ICacheble> _cachebleObjects;
		public CacheController(List<ICacheble> cachebleObjects)
		{
			if (cachebleObjects == null)
				throw new ArgumentNullException("cachebleObjects");

			_cachebleObjects = cachebleObjects;
		}

		public void ClearCache()
		{
			foreach (var obj in _cachebleObjects)
				obj.ClearCache();
		}
	}
}
