/*
 * Returns one page of a package's versions from a single feed. The handler reads the feed id
 * parameter and the packageId, paging and filter values from the query string. It loads the feed
 * record, gets a package feed from the factory for it, and asks that feed for the matching
 * versions and a total count. Each version becomes a resource through the package helper. The
 * collection is returned with self, template and pagination links that repeat the same filter
 * values.
 */
using System;
using Octopus.Core.Packages;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Routes.Api;
using Nevermore;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Resources.Feeds;

namespace CalvaDor.Web.Api.Actions
{
    public class PackageVersionSearchAction : CustomActionResponder<PackageVersionSearchAction>
    {
        private readonly IRelationalTransaction transaction;
        private readonly IPackageFeedFactory packageRepositoryFactory;
        private readonly FeedRoutes feedRoutes;
        private readonly PackageHelper packageHelper;

        private static readonly ParameterProperty<string> feedIdParameter = RegisterParameter<string>("id", "ID of the feed", false);

        private static readonly OctopusJsonRegistration<ResourceCollection<PackageVersionResource>> resourceResponse = RegisterReturnedResponse<ResourceCollection<PackageVersionResource>>(Nancy.HttpStatusCode.OK);

        static readonly BadRequestRegistration missingPackageIdError = RegisterBadRequest("Query parameter packageId is missing");
        
        public PackageVersionSearchAction(IRelationalTransaction transaction, IPackageFeedFactory packageRepositoryFactory, FeedRoutes feedRoutes, PackageHelper packageHelper)
        {
            this.transaction = transaction;
            this.packageRepositoryFactory = packageRepositoryFactory;
            this.feedRoutes = feedRoutes;
            this.packageHelper = packageHelper;
        }

        protected override Core.Resources.Permission ActionLevelPermission => Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var feedId = feedIdParameter.GetValue(this);

            string packageId = Request.Query.packageId.Value;

            // A missing or empty packageId returns the registered bad-request response before the
            // feed is loaded.
            if (string.IsNullOrEmpty(packageId))
            {
                return missingPackageIdError.Response();
            }

            // take defaults to 20 and skip to 0; int.Parse throws on a non-numeric value instead
            // of falling back to the default.
            var take = (Request.Query.take.HasValue)
                ? int.Parse((string)Request.Query.take.Value)
                : 20;

            var skip = (Request.Query.skip.HasValue)
                ? int.Parse((string)Request.Query.skip.Value)
                : 0;

            // Pre-releases are included unless the query sets this to false, while release notes
            // are left out unless requested; bool.Parse accepts only true or false, ignoring case.
            var includePreRelease = !Request.Query.includePreRelease.HasValue || bool.Parse((string)Request.Query.includePreRelease.Value);

            bool includeReleaseNotes = Request.Query.includeReleaseNotes.HasValue && bool.Parse((string)Request.Query.includeReleaseNotes.Value);

            // The tag is used as a regular expression with a one-second match timeout, so a slow
            // pattern throws RegexMatchTimeoutException instead of running on; a blank value means
            // no tag filtering.
            Regex preReleaseTag = Request.Query.preReleaseTag.HasValue && !string.IsNullOrWhiteSpace(Request.Query.preReleaseTag)
                ? new Regex((string)Request.Query.preReleaseTag.Value, RegexOptions.None, TimeSpan.FromSeconds(1))
                : null;

            var versionRange = Request.Query.versionRange.Value;

            var filter = Request.Query.filter.Value;

            var feed = transaction.Load<Core.Model.Feed.Feed>(feedId);
            var packageFeed = packageRepositoryFactory.CreatePackageFeed(feed);

            var options = new PackageVersionSearchOptions
            {
                Filter = filter,
                AllowPreReleases =  includePreRelease,
                PreReleaseTag = preReleaseTag,
                VersionRange = versionRange
            };

            // itemCount is the total the feed reports for all matches, used for paging, while
            // versions holds only the skip/take page.
            var versions = packageFeed.ListVersions(packageId, CancellationToken.None, options, out var itemCount, skip, take, includeReleaseNotes)
                .Select(version => packageHelper.ToResource(version, feed, packageId)).ToList();

            // For the template, {id} is filled in, packageId is removed from the query list and a
            // literal packageId is prefixed; for a template ending {?packageId,skip,take} and
            // packageId Foo, the tail becomes ?packageId=Foo{&skip,take}.
            return resourceResponse.ReturnOctopusJson(this, Collection(versions, take, itemCount,
                LinkCollection.Self(ResolveLink(feedRoutes.SearchPackageVersions,
                    new { skip, take, id = feedId, packageId, includePreRelease, preReleaseTag, versionRange }))
                    .Add("Template", feedRoutes.SearchPackageVersions
                        .Replace("{id}", feedId)
                        .Replace("packageId,", string.Empty)
                        .Replace("{?", "?packageId=" + packageId + "{&")
                    )
                    .Pagination((s, t) =>
                    {
                        var routeTemplate = feedRoutes.SearchPackageVersions;

                        // Seeding from the current query dictionary carries any other query values
                        // into each page link; the indexer entries then overwrite those keys with
                        // this request's values and the page's own skip and take.
                        var parameters = new Dictionary<string, object>(QueryDictionary)
                        {
                            ["skip"] = s,
                            ["take"] = t,
                            ["id"] = feedId,
                            ["packageId"] = packageId,
                            ["preReleaseTag"] = preReleaseTag,
                            ["includePreRelease"] = includePreRelease,
                            ["versionRange"] = versionRange
                        };

                        return ResolveLink(routeTemplate, parameters);
                    }, skip, take, itemCount)));
        }
    }
}
