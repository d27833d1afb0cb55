/*
 * Clears cached user principal entries by removing every ASP.NET cache key that starts with a
 * fixed prefix. The cache is reached through a settable delegate that defaults to the current
 * request's cache, so another cache can be supplied instead.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace Octopus.Portal.Application.Authentication
{
    public class ActiveUserPrincipals : IActiveUserPrincipals
    {
        const string cachePrefix = "ActiveUserPrincipals_";

        public ActiveUserPrincipals()
        {
            // Evaluated on every call, so Invalidate needs a live HttpContext unless Cache has
            // been replaced.
            Cache = () => HttpContext.Current.Cache;
        }

        public Func<Cache> Cache { get; set; }

        public void Invalidate()
        {
            var cache = (Cache)Cache();
            var keys = cache.GetEnumerator();

            while (keys.MoveNext())
            {
                var key = (string)keys.Key;
                if (key == null) continue;

                if (key.StartsWith(cachePrefix))
                    cache.Remove(key);
            }
        }

        static IEnumerable<string> MapUserGroups(Octopus.Core.Indexes.UserGroups.Result g) { return g.GroupIds; }
        /// <summary>
        /// Keeps only results that carry a parent list, so the mapper below never returns null.
        /// </summary>
        static bool FilterNoncyclicParents(Octopus.Core.Indexes.GroupIndirectParents.Result p) { return p.ParentGroupIds != null; }
        static IEnumerable<string> MapGroupParentsToGroupIds(Octopus.Core.Indexes.GroupIndirectParents.Result p) { return p.ParentGroupIds; }
    }
}
