/*
 * Registers the lifecycle endpoints for a space. Most routes use the generic list, load, index,
 * create, modify and delete handlers, each typed on the Lifecycle model and its resource. Two
 * custom actions serve the preview and the projects that use a lifecycle. Create and modify attach
 * the same two validation rules, so a change to one chain should usually be mirrored in the other.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class LifecyclesNancyModule : OctopusNancyModule
    {
        public LifecyclesNancyModule() : base(RouteScoping.Space)
        {
            Get["/lifecycles/all"] =
                () => ListAll<Lifecycle, LifecycleResource>("Name")
                    .WithDescription("Lists all the lifecycles in the supplied Octopus Deploy Space.")
                    .WithTableDataVersionCacheRule<Lifecycle, LifecycleResource>();

            Get["/lifecycles/{id}"] = () => Load<Lifecycle, LifecycleResource>()
                .WithDescription("Gets a single lifecycle by ID.");

            Get["/lifecycles/{id}/preview"] =
                () => CustomAction<LifecycleResource, LifecyclePreviewAction>()
                    .WithDescription("Gets a single lifecycle by ID, as a preview.");

            Get["/lifecycles/{id}/projects"] =
                () => CustomAction<LifecycleResource, LifecycleProjectsAction>()
                    .WithDescription("Gets a all projects that use this lifecycle.");

            Get["/lifecycles"] = () => Index<Lifecycle, LifecycleResource>("Name")
                .WithDescription("Lists all of the lifecycles in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithItemsPerPage(300)
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<Lifecycle, LifecycleResource>, Routes.Api.LifecycleRoutes>(r => r.Index);

            Post["/lifecycles"] = () => Create<Lifecycle, LifecycleResource>()
                .WithDescription("Creates a new lifecycle.")
                .WithRule(new LifecyclePhasesWillBeCopiedRule())
                .WithRule(new NotAllLifecyclePhasesAreOptionalRule());

            Put["/lifecycles/{id}"] = () => Modify<Lifecycle, LifecycleResource>()
                .WithDescription("Modifies an existing lifecycle.")
                .WithRule(new LifecyclePhasesWillBeCopiedRule())
                .WithRule(new NotAllLifecyclePhasesAreOptionalRule());

            // Unlike creation and modification, deletion attaches no rules.
            Delete["/lifecycles/{id}"] = () => DeleteOnBackground<Lifecycle, LifecycleResource>()
                .WithDescription("Deletes an existing lifecycle.");
        }
    }
}
