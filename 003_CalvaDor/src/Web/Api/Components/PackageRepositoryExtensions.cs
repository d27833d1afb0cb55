using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using NuGet;
using CalvaDor.Web.Api.NuGet;

namespace CalvaDor.Web.Api.Components
{
    public static class PackageRepositoryExtensions
    {
        /// <summary>
        /// Yields exactly one entry per distinct id, compared without regard to case, and the entry
        /// is null when no listed version exists.
        /// </summary>
        static IEnumerable<IPackage> FindLatestPackages(this IPackageRepository repository, IEnumerable<string> packageIds)
        {
            var requestedIds = packageIds.ToList();
            var uniqueIds = requestedIds.Distinct(StringComparer.OrdinalIgnoreCase);
                
            foreach (var id in uniqueIds)
            {
                // Azure package repo does not support case insensitive search
                var lowerId = id.ToLower();

                IPackage result;
                try
                {
                    // Only the 30 highest versions are fetched, so a package whose newest 30
                    // versions are all unlisted is reported as not found.
                    result = repository
                        .GetPackages()
                            .Where(p => p.Id.ToLower() == lowerId)
                            .OrderByDescending(p => p.Version)
                            .Take(30)
                            .ToList()
                            .FirstOrDefault(p => p.IsListed());
                }
                catch (System.Net.WebException ex)
                {
                    // Wraps feed network failures so the message names the feed query; other
                    // exception types pass through unchanged.
                    throw new Exception("Failed to query the package feed; the request failed with: " + ex.Message, ex);
                }

                // Yield even if nothing was found, so we can display feed search results and 'not found' latest results at the same time
                yield return result;
            }
        }
    }
}
