/*
 * Looks up a cache entry by key, loading and caching it for thirty minutes on a miss.
 */
using System;
using System.Web.Caching;

namespace Octopus.Portal.Application.Extensions
{
    public static class CacheExtensions
    {
        public static T GetOrLoad<T>(this Cache cache, string key, Func<T> getter) where T : class
        {
            // An entry of another type casts to null here and is reloaded.
            var model = cache.Get(key) as T;

            if (model != default(T)) return model;

            model = getter();
            
            cache.Add(key, model, null, DateTime.Now.AddMinutes(30), Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);

            return model;
        }
    }
}
