/*
 * Serves a paged package search against a single feed. It reads the feed id plus the term, skip
 * and take query values, loads the feed record, builds a package feed from it and runs the search.
 * Each result is mapped to a resource, and the response is a JSON collection with self, template
 * and pagination links built from the same route.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Packages;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Feeds;
using Octopus.Data.Model;
using Octopus.Data.Resources;

namespace CalvaDor.Web.Api.Actions
{
    public class PackageSearchAction : CustomActionResponder<PackageSearchAction>
    {
        /// <summary>
        /// Registered as not required; its value is both the key for loading the feed and the feed
        /// id given to each result resource.
        /// </summary>
        static readonly ParameterProperty<string> idParameter
            = RegisterParameter<string>("id", "ID of the feed", required: false);

        static readonly OctopusJsonRegistration<ResourceCollection<PackageDescriptionResource>> resourceResponse
            = RegisterReturnedResponse<ResourceCollection<PackageDescriptionResource>>(HttpStatusCode.OK);

        readonly IRelationalTransaction transaction;
        readonly IPackageFeedFactory packageRepositoryFactory;
        readonly FeedRoutes feedRoutes;
        readonly PackageHelper packageHelper;

        public PackageSearchAction(IRelationalTransaction transaction, IPackageFeedFactory packageRepositoryFactory, FeedRoutes feedRoutes, PackageHelper packageHelper)
        {
            this.transaction = transaction;
            this.packageRepositoryFactory = packageRepositoryFactory;
            this.feedRoutes = feedRoutes;
            this.packageHelper = packageHelper;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var feedId = idParameter.GetValue(this);
            string searchTerms = Request.Query.term.HasValue ? (string)Request.Query.term.Value : null;
            // Skip and take default to 0 and 20 when absent; Int32.Parse throws on a non-numeric
            // value, so take=abc fails the request instead of falling back.
            int skip = Request.Query.skip.HasValue ? Int32.Parse((string)Request.Query.skip.Value) : 0;
            int take = Request.Query.take.HasValue ? Int32.Parse((string)Request.Query.take.Value) : 20;
            var feed = transaction.Load<Feed>(feedId);
            var packageFeed = packageRepositoryFactory.CreatePackageFeed(feed);
            // The out value totalResult, not the count of this page, becomes the collection total
            // and drives the pagination links.
            var packages = packageFeed.SearchPackages(searchTerms, CancellationToken.None, out var totalResult, skip, take)
                .Select(pkg => packageHelper.ToResource(pkg, feedId))
                .ToList();

            return resourceResponse.ReturnOctopusJson(this, Collection(packages, take, totalResult,
                LinkCollection.Self(ResolveLink(feedRoutes.SearchPackages, new { skip, take, searchTerms }))
                    .Add("Template", ResolveLink(feedRoutes.SearchPackages))
                    .Pagination((s, t) => ResolveLink(feedRoutes.SearchPackages, new Dictionary<string, object>(QueryDictionary) {{"skip", s}, {"take", t}}),
                        skip, take, totalResult)));
        }
    }
}
