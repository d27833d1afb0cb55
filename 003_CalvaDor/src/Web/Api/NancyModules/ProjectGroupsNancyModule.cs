/*
 * Declares the space-scoped endpoints for project groups by chaining the generic ListAll, Load,
 * Index, ChildIndex, Create, Modify and DeleteOnBackground builders with descriptions and, where
 * needed, rules, paging and link templates. The full list and the paged index both sort on the
 * Name column. The child route lists projects whose ProjectGroupId column equals the parent
 * group's id.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ProjectGroupsNancyModule : OctopusNancyModule
    {
        public ProjectGroupsNancyModule() : base(RouteScoping.Space)
        {
            Get["/projectgroups/all"] = () => this
                .ListAll<ProjectGroup, ProjectGroupResource>("Name")
                .WithDescription("Lists the name and ID of all of the project groups in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithTableDataVersionCacheRule();

            Get["/projectgroups/{id}"] = () => this
                .Load<ProjectGroup, ProjectGroupResource>()
                .WithDescription("Gets a single project group by ID.");

            // Paging is fixed at 10 items per page, unlike the child project list below, which
            // uses the default page size.
            Get["/projectgroups"] = () => this
                .Index<ProjectGroup, ProjectGroupResource>("Name", false)
                .WithDescription("Lists all of the project groups in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithItemsPerPage(10)
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<ProjectGroupRoutes>(r => r.Index);

            Get["/projectgroups/{id}/projects"] = () => this
                .ChildIndex<ProjectGroup, Project, ProjectGroupResource, ProjectResource>("Name", false)
                .WithDescription("Lists all of the projects that belong to the given project group.")
                .WithFilter((parent, q) => q.Where("[ProjectGroupId] = @projectGroupId").Parameter("projectGroupId", parent.Id))
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<ProjectGroupRoutes>(r => r.Projects);

            Post["/projectgroups"] = () => this
                .Create<ProjectGroup, ProjectGroupResource>()
                .WithDescription("Creates a new project group.");

            Put["/projectgroups/{id}"] = () => this
                .Modify<ProjectGroup, ProjectGroupResource>()
                .WithDescription("Modifies an existing project group.");

            Delete["/projectgroups/{id}"] = () => this
                .DeleteOnBackground<ProjectGroup, ProjectGroupResource>()
                .WithDescription("Deletes an existing project group.");
        }
    }
}
