/*
 * Registers the feed REST routes: list all, get by id, paged index, create, modify and delete.
 * Each route wraps a generic handler over Feed and FeedResource with a description, an optional
 * permission and a chain of rules. The Docker-enabled rule is attached to every route. Modify
 * additionally forbids changing the feed type and editing the built-in feed, and delete runs in
 * the background.
 */
using System;
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class FeedsNancyModule : OctopusNancyModule.Unsecure
    {
        public FeedsNancyModule()
        {
            // Returns every feed sorted by Name, without paging, unlike the index route below.
            Get["/api/feeds/all"] =
                () => ListAll<Feed, FeedResource>(nameof(FeedResource.Name))
                    .WithDescription("Lists all the feeds in the Octopus Deploy installation.")
                    .RequirePermission(Permission.FeedView)
                    .WithRule(new DockerFeedRequireseDockerEnabledRule());

            Get["/api/feeds/{id}"] =
                () => Load<Feed, FeedResource>()
                    .WithDescription("Gets a single feed by ID.")
                    .WithRule(new DockerFeedRequireseDockerEnabledRule())
                    .RequirePermission(Permission.FeedView);

            // This route is paged with the default page size and sorted by Name, and the link
            // template lets responses carry links built from the feeds index route.
            Get["/api/feeds"] =
                () => Index<Feed, FeedResource>(nameof(FeedResource.Name), false)
                    .WithDescription("Lists all of the external NuGet feeds used by the current Octopus installation. The results will be sorted alphabetically by name.")
                    .WithDefaultItemsPerPage()
                    .WithRule(new DockerFeedRequireseDockerEnabledRule())
                    .WithLinkTemplate(WebRoutes.Api.Feeds.Index)
                    .RequirePermission(Permission.FeedView);

            // The create and modify routes carry no RequirePermission here, while the three GET
            // routes require FeedView.
            Post["/api/feeds"] =
                () => Create<Feed, FeedResource>()
                    .WithDescription("Creates a feed.")
                    .WithRule(new DockerFeedRequireseDockerEnabledRule())
                    .WithRule(new DockerFeedClearsApiVersionOnUriChangeRule())
                    .WithRule(new FeedPasswordCanBeChangedRule());

            // Beyond the create rules, modify adds rules tied to the stored feed: its type cannot
            // change and the built-in feed stays read-only.
            Put["/api/feeds/{id}"] =
                () => Modify<Feed, FeedResource>()
                    .WithDescription("Modifies an existing feed.")
                    .WithRule(new FeedTypeCannotBeChangedRule())
                    .WithRule(new BuiltInFeedIsReadOnlyRule())
                    .WithRule(new DockerFeedClearsApiVersionOnUriChangeRule())
                    .WithRule(new DockerFeedRequireseDockerEnabledRule())
                    .WithRule(new FeedPasswordCanBeChangedRule());

            // Deletion runs through the background variant and keeps the same read-only rule as
            // modify for the built-in feed.
            Delete["/api/feeds/{id}"] =
                () => DeleteOnBackground<Feed, FeedResource>()
                    .WithDescription("Deletes an existing feed.")
                    .WithRule(new DockerFeedRequireseDockerEnabledRule())
                    .WithRule(new BuiltInFeedIsReadOnlyRule());
        }
    }
}
