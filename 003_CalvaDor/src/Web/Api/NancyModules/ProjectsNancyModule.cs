/*
 * Declares the space-scoped project endpoints: a name-sorted full list, a lookup that accepts
 * either an id or a slug, logo read and write, a paged search, create, modify and background
 * delete. Most of the route-specific behaviour is in create and modify, which each chain a series
 * of rules onto the generic builders. The logo write handler is bound to both PUT and POST.
 */
using System;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ProjectsNancyModule : OctopusNancyModule
    {
        public ProjectsNancyModule() : base(RouteScoping.Space)
        {
            // Unlike the project group full list, this list also takes an id filter rule.
            Get["/projects/all"] = () => this
                .ListAll<Project, ProjectResource>("Name")
                .WithDescription("Lists the name and ID of all of the projects in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithTableDataVersionCacheRule()
                .WithIdFilterRule();

            Get["/projects/{idOrSlug}"] = () => this
                .LoadByIdOrSlug<Project, ProjectResource>()
                .WithDescription("Gets a single project by ID or Slug.");

            Get["/projects/{id}/logo"] = () => this
                .CustomAction<ProjectResource, ProjectLogoGetResponder>()
                .WithDescription("Gets the logo associated with the project.");

            // The chained assignment stores one handler under both the Post and the Put route, so
            // either verb reaches the same logo responder.
            Put["/projects/{id}/logo"] = Post["/projects/{id}/logo"] = () => this
                .CustomAction<ProjectResource, ProjectLogoPutResponder>()
                .WithDescription("Updates the logo associated with the project.");

            // Three search rules are attached here, where the project group index takes only the
            // partial-name rule.
            Get["/projects"] = () => this
                .Index<Project, ProjectResource>("Name", false)
                .WithDescription("Lists all of the projects in the supplied Octopus Deploy Space, from all project groups. The results will be sorted alphabetically by name.")
                .WithRule(new SearchProjectsByNameRule())
                .WithRule(new SearchByPartialNameRule())
                .WithRule(new SearchProjectsByClonedProjectIdRule())
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<ProjectRoutes>(r => r.Index);

            // Create attaches every rule that modify does except the tenant variable-template
            // sensitivity rule, plus three that modify lacks: the variable set, deployment process
            // and clone configuration rules.
            Post["/projects"] = () => this
                .Create<Project, ProjectResource>()
                .WithDescription("Creates a new project.")
                .WithRule(new ProjectNameMustBeValidRule())
                .WithRule(new IncludedLibraryVariableSetsMustBeDistinctRule())
                .WithRule(new VariableSetWillBeCreatedRule())
                .WithRule(new DeploymentProcessWillBeCreatedRule())
                .WithRule(new ConfigurationWillBeCopiedFromCloneRule())
                .WithRule(new DefaultChannelWillBeCreatedRule())
                .WithRule(new VersioningStrategyWillBeUpdatedRule())
                .WithRule(new ReleaseCreationStrategyWillBeUpdatedRule())
                .WithRule(new AuthCacheIsInvalidated())
                .WithRule(new SlugWillBeUpdatedRule());

            // Only modify attaches the tenant variable-template sensitivity rule, and its slug,
            // default channel and strategy rules are listed in a different order than on create.
            Put["/projects/{id}"] = () => this
                .Modify<Project, ProjectResource>()
                .WithDescription("Modifies an existing project.")
                .WithRule(new ProjectNameMustBeValidRule())
                .WithRule(new IncludedLibraryVariableSetsMustBeDistinctRule())
                .WithRule(new SlugWillBeUpdatedRule())
                .WithRule(new DefaultChannelWillBeCreatedRule())
                .WithRule(new ReleaseCreationStrategyWillBeUpdatedRule())
                .WithRule(new VersioningStrategyWillBeUpdatedRule())
                .WithRule(new AuthCacheIsInvalidated())
                .WithRule(new ProjectVariableTemplateSensitivityWillBeRespectedByTenants());

            Delete["/projects/{id}"] = () => this
                .DeleteOnBackground<Project, ProjectResource>()
                .WithDescription("Deletes an existing project.");
        }
    }
}
