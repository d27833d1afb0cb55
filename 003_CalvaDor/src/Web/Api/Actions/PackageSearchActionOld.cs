/*
 * Answers a package query against one feed: the feed id comes from the route and the options from
 * the query string. With a package id or partial matching it searches the feed; otherwise it
 * returns one latest version for each id in a comma-separated list. Both paths load the feed
 * through the transaction and build a repository with the factory. They then branch on whether the
 * feed is built-in, which uses the built-in repository and the helper's resource mapping, or
 * external, which maps results inline. An ArgumentException raised while querying becomes a bad
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class PackageSearchActionOld : CustomActionResponder<PackageSearchActionOld>
    {
        private readonly IRelationalTransaction transaction;
        readonly IPackageFeedFactory packageRepositoryFactory;
        private readonly PackageHelper packageHelper;

        public PackageSearchActionOld(IRelationalTransaction transaction, Octopus.Core.Packages.IPackageFeedFactory packageRepositoryFactory, PackageHelper packageHelper)
        {
            this.transaction = transaction;
            this.packageRepositoryFactory = packageRepositoryFactory;
            this.packageHelper = packageHelper;
        }

        protected override Permission ActionLevelPermission
        {
            // No action-level permission is demanded by this responder.
            get { return Permission.None; }
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var feedId = idParameter.GetValue(this);
            var packageId = Request.Query.packageId.HasValue ? (string) Request.Query.packageId.Value : null;
            var partialMatch = Request.Query.partialMatch.HasValue && bool.Parse(Request.Query.partialMatch.Value);
            // When absent, includePreRelease and includeMultipleVersions default to true, while
            // partialMatch, includeNotes and descriptionsOptional default to false.
            var includePreRelease = !Request.Query.includePreRelease.HasValue || bool.Parse(Request.Query.includePreRelease.Value);
            var includeNotes = Request.Query.includeNotes.HasValue && bool.Parse(Request.Query.includeNotes.Value);
            var includeMultipleVersions = !Request.Query.includeMultipleVersions.HasValue || bool.Parse(Request.Query.includeMultipleVersions.Value);
            var take = Request.Query.take.HasValue ? int.Parse(Request.Query.take.Value) : 20;
            // Ids are split on commas without trimming, so "a, b" yields "a" and " b"; an absent
            // parameter gives an empty list and so an empty result.
            var packageIds = Request.Query.packageIds.HasValue ? ((string) Request.Query.packageIds.Value).Split(',') : new string[0];
            var descriptionsOptional = Request.Query.descriptionsOptional.HasValue && bool.Parse(Request.Query.descriptionsOptional.Value);
            // A blank preReleaseTag gives null, meaning no tag filter; a given pattern is matched
            // with a two-second timeout per match.
            var preReleaseTag = Request.Query.preReleaseTag.HasValue && !string.IsNullOrWhiteSpace(Request.Query.preReleaseTag) ? new Regex(Request.Query.preReleaseTag.Value, RegexOptions.None, TimeSpan.FromSeconds(2)) : null;
            var versionRange = Request.Query.versionRange.HasValue ? (string) Request.Query.versionRange.Value : null;

            var searchOptions = new PackageVersionSearchOptions()
            {
                VersionRange = versionRange,
                PreReleaseTag = preReleaseTag,
                AllowPreReleases = includePreRelease
            };

            try
            {
                // Partial matching runs even with no package id, because the search paths
                // substitute an empty string for a null id.
                if (partialMatch || !string.IsNullOrWhiteSpace(packageId))
                {
                    // ToArray forces the lazy query inside the try block, so an ArgumentException
                    // thrown during enumeration reaches the catch below instead of escaping after
                    // the method returns.
                    var results = Search(feedId, packageId, partialMatch, includeMultipleVersions, includeNotes, take, searchOptions, descriptionsOptional).ToArray();

                    return resourceResponse.ReturnOctopusJson(this, results);
                }
                else
                {
                    return resourceResponse.ReturnOctopusJson(this, Versions(feedId, packageIds).ToArray());
                }
            }
            catch (ArgumentException ex)
            {
                return invalidVersionRegistration.Response(ex.Message);
            }
        }

        static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();

        private IEnumerable<PackageResource> Search(string feedId, string packageId, bool partialMatch, bool includeMultipleVersions, bool includeNotes, int take, PackageVersionSearchOptions searchOptions, bool descriptionsOptional)
        {
            var feed = transaction.Load<Feed>(feedId);
            // An unknown feed id yields an empty list rather than an error.
            if (feed == null)
            {
                return new PackageResource[0];
            }
            var repository = packageRepositoryFactory.CreatePackageFeed(feed);
            if (feed.FeedType == FeedType.BuiltIn)
            {
                // Only the first page is requested, starting at zero; the total count is
                // discarded.
                int total, skip = 0;
                var builtInRepository = (IBuiltInPackageRepository) repository;
                // The partial path ignores searchOptions when fetching, while the exact path
                // passes them to GetVersions.
                IEnumerable<IPackage> found = partialMatch ? builtInRepository.GetPackagesContaining(packageId ?? "", CancellationToken.None, out total, skip, take, true, descriptionsOptional)
                    : builtInRepository.GetVersions(packageId, CancellationToken.None, searchOptions, skip, take, descriptionsOptional);

                // With multiple versions the results are ordered newest first; otherwise
                // duplicates by package id are collapsed and the survivors are sorted by id.
                found = includeMultipleVersions ? found.OrderByDescending(p => p.Version).ToArray() : found.Distinct(PackageComparer.PackageId).OrderBy(o => o.PackageId).ToArray();

                // The version filter runs again after fetching, so partial-match results are also
                // cut to the version range and pre-release rules, and fewer than take items may
                // come back.
                return found.NotNull()
                    .Where(p => searchOptions.SatisfiesVersion(p.Version))
                    .Select(p => packageHelper.ToResource(p, feed.FeedType, feed.Id, includeNotes));
            }
            // External partial matches return one summary per package with its latest version and
            // no version filtering; Id is just the package id.
            if (partialMatch)
            {
                int total;
                return repository.SearchPackages(packageId ?? "", CancellationToken.None, out total, 0, take).NotNull()
                    .Select(p => new PackageResource
                    {
                        Id = p.PackageId,
                        FeedId = feedId,
                        PackageId = p.PackageId,
                        Title = p.Name,
                        Version = p.LatestVersion?.OriginalString,
                        Description = p.Description,
                    });
            }
            // The exact external path lets ListVersions apply searchOptions; every row gets the
            // package id as its Id.
            return repository.ListVersions(packageId, CancellationToken.None, searchOptions, out var totalResults, 0, take, false)
                .Select(p => new PackageResource
                {
                    Id = packageId,
                    FeedId = feedId,
                    PackageId = packageId,
                    Version = p.Version.ToString(),
                    Published = p.Published?.ToString(),
                    Title = p.Title,
                });
        }

        /// <summary>
        /// Builds one entry per requested id from the first version the repository returns,
        /// dropping ids that have none.
        /// </summary>
        private IEnumerable<PackageResource> Versions(string feedId, IEnumerable<string> packageIds)
        {
            var feed = transaction.Load<Feed>(feedId);
            if (feed == null)
            {
                return new PackageResource[0];
            }
            var repository = packageRepositoryFactory.CreatePackageFeed(feed);
            if (feed.FeedType == FeedType.BuiltIn)
            {
                return packageIds.Select(p =>
                    {
                        var builtInRepository = (IBuiltInPackageRepository) repository;
                        int totalResults;
                        // Only one item is requested, so SingleOrDefault yields that item or null,
                        // and NotNull then removes the nulls.
                        return builtInRepository.GetVersions(p, CancellationToken.None, out totalResults, 0, 1, true).SingleOrDefault();
                    })
                    .NotNull()
                    .Select(p => packageHelper.ToResource(p, feed.FeedType, feed.Id, false));
            }
            return packageIds.Select(p =>
                {
                    int totalResults;
                    // Empty search options are passed, so no range or pre-release filter applies
                    // here.
                    var v = repository.ListVersions(p, CancellationToken.None, new PackageVersionSearchOptions(), out totalResults, 0, 1, false).FirstOrDefault();
                    if (v == null)
                    {
                        return null;
                    }
                    return new PackageResource()
                    {
                        Id = PackageHelper.MakeResourceId(feed.FeedType, feedId, p, v.Version),
                        FeedId = feedId,
                        PackageId = p,
                        Version = v.Version.OriginalString,
                        Published = v.Published?.ToString(),
                        Title = p,
                    };
                }
            ).NotNull();
        }

        /// <summary>
        /// The route "id" is the feed id, read in ExecuteRegistered.
        /// </summary>
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the package", false);
        static readonly OctopusJsonRegistration<IEnumerable<PackageResource>> resourceResponse = RegisterReturnedResponse<IEnumerable<PackageResource>>(HttpStatusCode.OK);
        /// <summary>
        /// Used by the ArgumentException handler, with the exception message as the response text.
        /// </summary>
        static readonly BadRequestRegistration invalidVersionRegistration = RegisterBadRequest("The 'versionRange' parameter was not a valid NuGet version-range (see http://help.example/NuGetVersioning)");
    }
}
