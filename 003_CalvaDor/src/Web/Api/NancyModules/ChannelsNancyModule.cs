/*
 * Registers space-scoped HTTP routes for channels: a version rule test, lookup, paged and full
 * listings, a channel's releases, a project's channels, and create, update and delete. Nested
 * listings use ChildIndex with a filter that binds the parent's Id into a parameterised SQL
 * condition. Write routes attach extra rules to the generic helpers.
 */
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ChannelsNancyModule : OctopusNancyModule
    {
        public ChannelsNancyModule() : base(RouteScoping.Space)
        {
            // The rule test is exposed on both GET and POST, and both map to the same
            // VersionRuleTestAction.
            Get["/channels/rule-test"] = () => CustomAction<VersionRuleTestAction>()
                .WithDescription("Perform channel version rule test against provided package version");

            Post["/channels/rule-test"] = () => CustomAction<VersionRuleTestAction>()
                .WithDescription("Perform channel version rule test against provided package version");

            Get["/channels/{id}"] = () => Load<Channel, ChannelResource>()
                .WithDescription("Get a channel");

            // The second argument to Index and ChildIndex is false for the name-ordered lists and
            // true for the release list, which is described as most recent first.
            // SearchByPartialNameRule adds partial-name search.
            Get["/channels"] = () => Index<Channel, ChannelResource>("Name", false)
                .WithDescription("Lists all of the channels in the supplied Octopus Deploy Space, from all projects, sorted by name.")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<Channel, ChannelResource>, ChannelRoutes>(r => r.Index);

            Get["/channels/all"] = () => ListAll<Channel, ChannelResource>("Name")
                .WithDescription("Lists all of the channels in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithTableDataVersionCacheRule()
                .WithIdFilterRule();

            // Releases are limited by [ChannelId] = @channelId, with the parent channel's Id bound
            // as a parameter rather than spliced into the SQL text.
            Get["/channels/{id}/releases"] = () => ChildIndex<Channel, Release, ChannelResource, ReleaseResource>("Assembled", true)
                .WithDescription("Lists all of the releases that belong to the given channel. Releases will be ordered from most recent to least recent.")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchReleasesByVersionRule())
                .WithFilter((parent, q) => q.Where("[ChannelId] = @channelId").Parameter("channelId", parent.Id))
                .WithLinkTemplate<ChildIndexResponseDescriptor<Channel, Release, ChannelResource, ReleaseResource>, ChannelRoutes>(r => r.GetReleases);

            // This is the same pattern keyed on [ProjectId], so it returns only channels whose
            // ProjectId equals the route's project.
            Get["/projects/{id}/channels"] = () => ChildIndex<Project, Channel, ProjectResource, ChannelResource>("Name", false)
                .WithDescription("Lists all the channels for the given project")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchByPartialNameRule())
                .WithFilter((parent, q) => q.Where("[ProjectId] = @projectId").Parameter("projectId", parent.Id))
                .WithLinkTemplate<ChildIndexResponseDescriptor<Project, Channel, ProjectResource, ChannelResource>, ProjectRoutes>(r => r.GetChannels);

            // Create and Modify share DefaultChannelWillBeUpdatedRule and
            // ChannelVersionRulesWillBePersisted, so both paths apply the same default-channel and
            // version-rule handling.
            Post["/channels"] = () => Create<Channel, ChannelResource>()
                .WithDescription("Creates a new channel")
                .WithRule(new DefaultChannelWillBeUpdatedRule())
                .WithRule(new ChannelVersionRulesWillBePersisted());

            Put["/channels/{id}"] = () => Modify<Channel, ChannelResource>()
                .WithDescription("Updates an existing channel")
                .WithRule(new DefaultChannelWillBeUpdatedRule())
                .WithRule(new ChannelVersionRulesWillBePersisted());

            // Background deletion carries three rules, named for refusing deletion of the default
            // channel, the last channel, or a channel whose cascade-deleted deployment action is
            // referenced by project settings.
            Delete["/channels/{id}"] = () => DeleteOnBackground<Channel, ChannelResource>()
                .WithRule(new CannotDeleteDefaultChannelRule())
                .WithRule(new CannotDeleteLastChannelRule())
                .WithRule(new VetoChannelDeletionIfCascadeDeletedDeploymentActionIsReferencedByProjectSettings())
                .WithDescription("Deletes an existing channel.");
        }
    }
}
