/*
 * Registers space-scoped artifact routes. They cover a paged, cache-tagged listing, a single load,
 * create and modify sharing the restrictable-properties rule, content read and write through one
 * file action, and background deletion.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ArtifactsNancyModule : OctopusNancyModule
    {
        public ArtifactsNancyModule() : base(RouteScoping.Space)
        {
            // The listing is paged by default and gets a table data version cache rule whose tag
            // provider is typed to Artifact. It is the only route in these modules with such a
            // rule.
            Get["/artifacts"] = () => CustomQuery<ArtifactResource, ListArtifactsResponder>()
                .WithDescription(
                    "Lists all of the artifacts in the supplied Octopus Deploy Space, from all releases. The results will be sorted by date from most recently to least recently created.")
                .WithLinkTemplate<CustomQueryResponseDescriptor<ListArtifactsResponder>, ArtifactRoutes>(r => r.Index)
                .WithDefaultItemsPerPage()
                .WithTableDataVersionCacheRule(new TableDataVersionTagProvider<Artifact>());

            Get["/artifacts/{id}"] = () => Load<Artifact, ArtifactResource>()
                .WithDescription("Gets a single artifact by ID.");

            // Create and Modify attach the same RestrictablePropertiesWillBeUpdatedRule, so both
            // write paths pass through it.
            Post["/artifacts"] = () => Create<Artifact, ArtifactResource>()
                .WithDescription("Creates a new artifact.")
                .WithRule(new RestrictablePropertiesWillBeUpdatedRule());

            Put["/artifacts/{id}"] = () => Modify<Artifact, ArtifactResource>()
                .WithDescription("Modifies an existing artifact.")
                .WithRule(new RestrictablePropertiesWillBeUpdatedRule());

            // GET and PUT on the content path both map to ArtifactContentAction, so one action
            // type handles reading and writing the content.
            Get["/artifacts/{id}/content"] = () => File<ArtifactContentAction>()
                .WithDescription("Gets the content associated with an artifact.");

            Put["/artifacts/{id}/content"] = () => File<ArtifactContentAction>()
                .WithDescription("Sets the content associated with an artifact.");

            // Deletion runs in the background and carries no extra rule.
            Delete["/artifacts/{id}"] = () => DeleteOnBackground<Artifact, ArtifactResource>()
                .WithDescription("Deletes an existing artifact.");
        }
    }
}
