/*
 * Maps the space-scoped feed routes to their handling descriptors and actions. These cover
 * listing, statistics, paged search, load, create, modify, background delete and package search.
 * Each route builds a fresh descriptor on each call and then chains a description, rules and link
 * templates onto it.
 */
using System;
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Feeds;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.NuGet;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Routes.Api;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Feeds
{
    public class FeedsNancyModule : OctopusNancyModule
    {
        public FeedsNancyModule() : base(RouteScoping.Space)
        {
            // Unpaged list of every feed in the space, passed through the same legacy remap as the
            // other reads.
            Get["/feeds/all"] = () =>
                new FeedListDescriptor().WithDescription("Lists all the feeds in the specified Octopus Deploy Space.");

            Get["/feeds/stats"] = () =>
                CustomAction<ServerStatusResource, BuiltInFeedStatsResponder>()
                    .WithDescription("Provides statistics for the built-in package repository.");

            Get["/feeds/{id}"] = () =>
                new FeedLoadResponseDescriptor()
                    .WithDescription("Gets a single feed by ID.");

            // Paged index: it uses the default page size, and the attached rules filter by partial
            // name and by feed type. The link template points at FeedRoutes.Index.
            Get["/feeds"] = () =>
                new FeedIndexDescriptor()
                    .WithDescription("Lists all the feeds used by the current Octopus installation. The results will be sorted alphabetically by name.")
                    .WithDefaultItemsPerPage()
                    .WithRule(new SearchByPartialNameRule())
                    .WithRule(new FilterByFeedTypesRule())
                    .WithLinkTemplate<FeedIndexDescriptor, FeedRoutes>(r => r.Index);

            // Creation attaches the Docker URI rule, so a Docker feed's API version is cleared
            // when its URI changes.
            Post["/feeds"] = () =>
                Create<Feed, FeedResource>()
                    .WithDescription("Creates a feed.")
                    .WithRule(new DockerFeedClearsApiVersionOnUriChangeRule());

            // Modification adds a type-change rule on top of the Docker URI rule used for
            // creation.
            Put["/feeds/{id}"] = () =>
                Modify<Feed, FeedResource>()
                    .WithDescription("Modifies an existing feed.")
                    .WithRule(new FeedTypeCannotBeChangedRule())
                    .WithRule(new DockerFeedClearsApiVersionOnUriChangeRule());

            // Deletion is queued to run in the background instead of inline, and the built-in
            // feeds rule is checked first.
            Delete["/feeds/{id}"] = () =>
                this.DeleteOnBackground<Feed, FeedResource>()
                    .WithDescription("Deletes an existing feed.")
                    .WithRule(new BuiltInFeedsCannotBeDeletedRule());

            // Both package routes are scoped to a single feed id and return collections from their
            // custom actions.
            Get["/feeds/{id}/packages/search"] = () =>
                CustomCollectionAction<PackageDescriptionResource, PackageSearchAction>();
            
            Get["/feeds/{id}/packages/versions"] = () =>
                CustomCollectionAction<PackageVersionResource, PackageVersionSearchAction>();
        }
    }
}
