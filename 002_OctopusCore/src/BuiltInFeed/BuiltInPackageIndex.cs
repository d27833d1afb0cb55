/*
 * Stores, deletes and searches indexed package records through an IWriteQueryExecutor. Searches
 * and version listings both go through LoadPackages. When skip and take are both set, it takes the
 * paged path: matching rows are projected to small summaries, ordered, optionally cut to the
 * newest version of each package id, and paged, and then full records are loaded only for that
 * page. Otherwise every match is loaded and trimmed in memory. LoadAllPackages and
 * SelectPackageQuery build the same version-text, id and pre-release filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.NuGet;
using Octopus.Core.RelationalStorage;
using Octopus.Versioning;

namespace Octopus.Core.BuiltInFeed
{
    public class BuiltInPackageIndex
    {
        readonly IWriteQueryExecutor queryExecutor;

        public BuiltInPackageIndex(IWriteQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public bool DoesPackageExist(string packageId, IVersion version)
        {
            // Runs the same query as GetPackage, so a version that differs only in its pre-release
            // part counts as absent.
            return GetPackage(packageId, version) != null;
        }

        public async Task AddPackage(IndexedPackage package, CancellationToken cancellationToken)
        {
            await queryExecutor.InsertAsync(package, cancellationToken);
        }

        public async Task DeletePackageById(string packageId, CancellationToken cancellationToken)
        {
            var package = await queryExecutor.LoadRequiredAsync<IndexedPackage, string>(packageId, cancellationToken);
            queryExecutor.Delete(package);
        }

        public IndexedPackage? GetPackage(string packageId, IVersion version)
        {
            // Major, minor and patch are matched in the database, and the full version is compared
            // in memory after ToList. For a lookup of 1.2.3, both 1.2.3 and 1.2.3-beta pass the
            // query, but only the one whose Version equals the argument is returned. Null means no
            // match.
            return queryExecutor.Query<IndexedPackage>()
                .Where(p => p.PackageId == packageId)
                .Where(p => p.VersionMajor == version.Major)
                .Where(p => p.VersionMinor == version.Minor)
                .Where(p => p.VersionBuild == version.Patch)
                .ToList()
                .FirstOrDefault(p => p.Version.Equals(version));
        }

        public async Task<(List<IndexedPackage> items, int count)> GetVersions(
            string packageId,
            CancellationToken cancellationToken,
            int? skip = 0,
            int? take = 30,
            bool allowPreRelease = true,
            string filter = null)
        {
            // Uses an exact id match and keeps every version. Passing null for skip or take sends
            // the call down the unpaged path.
            var (packages, count) = await LoadPackages(cancellationToken, packageId, allowPreRelease, false, false, skip, take, filter);
            return (packages, count);
        }

        public async Task<(List<IndexedPackage> items, int count)> GetPackagesContaining(
            string searchTerm,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool allowPreRelease = true,
            bool listAllVersions = false)
        {
            // Because skip and take are non-nullable here, searches always take the paged path.
            // The id is matched as a substring, and only the newest version of each package is
            // kept unless listAllVersions is true.
            var (packages, count) = await LoadPackages(cancellationToken, searchTerm, allowPreRelease, true, !listAllVersions, skip, take);

            return (packages, count);
        }

        async Task<(List<IndexedPackage>, int)> LoadPackages(CancellationToken cancellationToken, string? packageId = null, bool allowPreRelease = true, bool partialMatch = false, bool latestOnly = false, int? skip = 0, int? take = 30, string? filter = null)
        {
            // On the paged path, the count is the total number of matches before paging. On this
            // else path, the count is only the size of the trimmed list.
            if (skip.HasValue && take.HasValue)
            {
                var (items, count) = await LoadPagedPackages(cancellationToken, packageId, allowPreRelease, partialMatch, latestOnly, skip.Value, take.Value, filter);
                return (items, count);
            }
            else
            {
                IEnumerable<IndexedPackage> items2 = await LoadAllPackages(cancellationToken, packageId, allowPreRelease, partialMatch, latestOnly, filter);

                if (skip.HasValue)
                {
                    items2 = items2.Skip(skip.Value);
                }

                if (take.HasValue)
                {
                    items2 = items2.Take(take.Value);
                }

                var list = items2.ToList();
                return (list, list.Count);
            }
        }

        public async Task<List<IndexedPackage>> LoadAllPackages(CancellationToken cancellationToken, string? packageId = null, bool allowPreRelease = true, bool partialMatch = false, bool latestOnly = false, string? filter = null)
        {
            var query = queryExecutor.Query<IndexedPackage>();

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The cast through object lets the expression treat Version as a string. Any
                // version whose text contains the filter is kept.
                query = query.Where(p => ((string)(object)p.Version).Contains(filter));
            }

            if (!string.IsNullOrEmpty(packageId))
            {
                query = partialMatch ? query.Where(p => p.PackageId.Contains(packageId)) : query.Where(p => p.PackageId == packageId);
            }

            if (!allowPreRelease)
            {
                // A version counts as a release only when VersionSpecial is empty.
                query = query.Where(p => p.VersionSpecial == "");
            }

            IAsyncEnumerable<IndexedPackage> packages = query
               .AsAsyncEnumerable(cancellationToken)
               .OrderBy(p => p.PackageId)
               .ThenByDescending(p => p.Version);
            
            if(latestOnly)
            {
                // Rows are already sorted by descending version within each id, so First picks the
                // newest version. Ids that differ only by case fall into one group.
                packages = packages.GroupBy(package => package.PackageId, p => p, StringComparer.OrdinalIgnoreCase)
                                   .Select(g => g.First());
            }

            return await packages.ToListAsync(cancellationToken);
        }

        async Task<(List<IndexedPackage>, int)> LoadPagedPackages(CancellationToken cancellationToken, string packageId, bool allowPreRelease, bool partialMatch, bool latestOnly, int skip, int take, string? filter = null)
        {
            // Every matching summary is loaded into memory, so the total count and the ordering
            // cover all matches, not just one page.
            var matchingpackages = await SelectPackageQuery(packageId, allowPreRelease, partialMatch, filter).ToListAsync(cancellationToken);
            var matchingPackageCount = matchingpackages.Count;

            IEnumerable<IndexedPackageSummary> orderedPackages = matchingpackages
                                  .OrderBy(p => p.PackageId, StringComparer.OrdinalIgnoreCase)
                                  .ThenByDescending(p => p.Version);

            if (latestOnly)
            {
                orderedPackages = orderedPackages.GroupBy(package => package.PackageId, p => p, StringComparer.OrdinalIgnoreCase)
                                                 .Select(g => g.First());
                
                // With latestOnly, the count becomes the number of distinct ids. For example,
                // three versions of A and two of B give 5 without it and 2 with it.
                matchingPackageCount = orderedPackages.Count();
            }

            var packages = orderedPackages.Skip(skip).Take(take);

            // This sequence is lazy. It is evaluated against the ordered summaries when the query
            // below uses it.
            var packageIds = packages.Select(p => p.Id);

            // The database query carries no ordering, so the full records are sorted again with
            // the same keys as the summaries to restore the page order.
            return (
                (await queryExecutor.Query<IndexedPackage>()
                             .Where(p => packageIds.Contains(p.Id))
                             .ToListAsync(cancellationToken))
                             .OrderBy(p => p.PackageId, StringComparer.OrdinalIgnoreCase)
                             .ThenByDescending(p => p.Version)
                             .ToList(),
                matchingPackageCount);
        }

        public int GetCount()
        {
            // Counts every indexed package, ignoring all filters.
            return queryExecutor.Query<IndexedPackage>().Count();
        }

        IQueryable<IndexedPackageSummary> SelectPackageQuery(string packageId, bool allowPreRelease, bool partialMatch, string? filter)
        {
            var query = queryExecutor.Query<IndexedPackage>();

            if (!string.IsNullOrWhiteSpace(filter))
            {
                query = query.Where(p => ((string)(object)p.Version).Contains(filter));
            }

            if (!string.IsNullOrEmpty(packageId))
            {
                if (partialMatch)
                {
                    query = query.Where(p => p.PackageId.Contains(packageId));
                }
                else
                {
                    query = query.Where(p => p.PackageId == packageId);
                }
            }

            if (!allowPreRelease)
            {
                query = query.Where(p => p.VersionSpecial == "");
            }

            // Only the id, package id and version are selected, which keeps the in-memory ordering
            // and grouping in LoadPagedPackages light.
            return query.Select(p => new IndexedPackageSummary
            {
                Id = p.Id,
                PackageId = p.PackageId,
                Version = p.Version
            });
        }
    }
}
