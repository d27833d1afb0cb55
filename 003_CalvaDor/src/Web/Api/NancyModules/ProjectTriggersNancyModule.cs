/*
 * Registers the HTTP routes for project triggers: fetch one by id, a paged index of all triggers
 * sorted by Id, a paged per-project list, create, update and delete. Each route is a lambda whose
 * fluent chain on the base module attaches a description and, where needed, paging, filters, rules
 * and a link template. The chain runs only when the delegate is invoked for a request, not when
 * the constructor runs.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using Octopus.Core.Model.Projects;
    using Octopus.Core.Model.Projects.ProjectTrigger;
    using Octopus.Core.Resources;
    using CalvaDor.Web.Api.Rules;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Routes.Api;

    public class ProjectTriggersNancyModule : OctopusNancyModule
    {
        public ProjectTriggersNancyModule() : base(RouteScoping.Space)
        {
            Get["/projecttriggers/{id}"] = () =>
                this.Load<ProjectTrigger, ProjectTriggerResource>()
                    .WithDescription("Get a project trigger");

            Get["/projecttriggers"] = () =>
                this.Index<ProjectTrigger, ProjectTriggerResource>("Id", false)
                    .WithDescription("Gets all the project triggers in the supplied Octopus Deploy Space, sorted by Id")
                    .WithDefaultItemsPerPage()
                    .WithLinkTemplate<ProjectTriggerRoutes>(r => r.Index);

            // In this route {id} is the parent project's id. The filter keeps only rows whose
            // ProjectId column equals parent.Id, passing it as the named parameter projectId
            // rather than writing it into the SQL text. The two rules narrow the list further by
            // partial name and by trigger action type.
            Get["/projects/{id}/triggers"] = () =>
                this.ChildIndex<Project, ProjectTrigger, ProjectResource, ProjectTriggerResource>("Name", false)
                    .WithDescription("Lists all the project triggers for the given project")
                    .WithFilter((parent, q) => q.Where("[ProjectId] = @projectId").Parameter("projectId", parent.Id))
                    .WithDefaultItemsPerPage()
                    .WithRule(new SearchByPartialNameRule())
                    .WithRule(new FilterByTriggerActionTypeRule())
                    .WithLinkTemplate<ProjectRoutes>(r => r.GetTriggers);

            // Create and update attach the same three trigger rules, so any change to what a
            // trigger may contain should be made in both chains.
            Post["/projecttriggers"] = () =>
                this.Create<ProjectTrigger, ProjectTriggerResource>()
                    .WithDescription("Creates a new project trigger")
                    .WithRule(new TriggerConfigurationNotYetSupportedRule())
                    .WithRule(new TriggerActionMappingWillBeAppliedRule())
                    .WithRule(new TriggerFilterMappingWillBeAppliedRule());

            Put["/projecttriggers/{id}"] = () =>
                this.Modify<ProjectTrigger, ProjectTriggerResource>()
                    .WithDescription("Updates an existing project trigger")
                    .WithRule(new TriggerConfigurationNotYetSupportedRule())
                    .WithRule(new TriggerActionMappingWillBeAppliedRule())
                    .WithRule(new TriggerFilterMappingWillBeAppliedRule());

            // This delete attaches no rules or after steps, unlike the proxy delete.
            Delete["/projecttriggers/{id}"] = () =>
                this.DeleteOnBackground<ProjectTrigger, ProjectTriggerResource>()
                    .WithDescription("Deletes an existing project trigger.");
        }
    }
}
