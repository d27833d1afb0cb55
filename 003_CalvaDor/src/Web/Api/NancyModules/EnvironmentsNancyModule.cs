/*
 * Registers the space-scoped environment routes: an unpaged full list, load by id, a paged and
 * searchable index, a summary with machine information, machines per environment, variable sets
 * scoped to one environment, bulk reordering, and create, modify and delete. Generic helpers
 * (ListAll, Index, Load, Create, Modify, DeleteOnBackground) handle the plain model-to-resource
 * cases. CustomQuery and CustomAction hand the remaining routes to responder classes. Some routes
 * also chain rules for caching, id filtering, name search and sort order.
 */
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authorization;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Actions.Infrastructure.Summary;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class EnvironmentsNancyModule : OctopusNancyModule
    {
        public EnvironmentsNancyModule() :
            base(RouteScoping.Space)
        {
            // ListAll returns every environment ordered by SortOrder with no paging, and a
            // table-data-version cache rule and an id filter rule are chained on top. Nancy scores
            // the literal segment "all" above the {id} capture, so this path is not read as an
            // environment id.
            Get["/environments/all"] = () => ListAll<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>("SortOrder")
                .WithDescription("Lists the name and ID of all of the environments in the supplied Octopus Deploy Space. The results will be sorted by the `SortOrder` field on each environment.")
                .WithTableDataVersionCacheRule<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>()
                .WithIdFilterRule();

            Get["/environments/{id}"] = () => Load<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>()
                .WithDescription("Gets a single environment by ID.");

            // The page size here is fixed at 10 instead of the default, and two search rules are
            // attached, one matching by name and one by partial name.
            Get["/environments"] = () =>
                Index<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>("SortOrder")
                    .WithDescription("Lists all of the environments in the supplied Octopus Deploy Space. The results will be sorted by the `SortOrder` field on each environment.")
                    .WithItemsPerPage(10)
                    .WithRule(new SearchEnvironmentsByNameRule())
                    .WithRule(new SearchByPartialNameRule())
                    .WithLinkTemplate<EnvironmentRoutes>(r => r.Index);

            // This route is declared after /environments/{id}, but the literal "summary" still
            // outranks that capture in Nancy's route scoring.
            Get["/environments/summary"] = () => CustomQuery<Core.Resources.EnvironmentResource, EnvironmentsSummaryResponder>()
                .WithEventDataVersionCacheRule(true)
                .WithDescription("Lists all environments, including a summary of machine information")
                .WithLinkTemplate<EnvironmentRoutes>(r => r.Summary);

            Get["/environments/{id}/machines"] = () => CustomQuery<Core.Resources.EnvironmentResource, EnvironmentsMachinesResponder>()
                .WithItemsPerPage(20)
                .WithDescription("Lists all of the machines that belong to the given environment.")
                .WithLinkTemplate<EnvironmentRoutes>(r => r.GetMachines);

            Get["/environments/{id}/singlyScopedVariableDetails"] = () => CustomAction<Core.Resources.EnvironmentResource, VariablesScopedToEnvironmentResponder>()
                .WithDescription("Lists all the variable set names (projects and library variable sets) that have variables that are scoped to only the given environment");

            // Nancy matches the literal "sortorder" segment ahead of the {id} capture, which keeps
            // this route apart from PUT /environments/{id}.
            Put["/environments/sortorder"] = () => CustomAction<Core.Resources.EnvironmentResource, SortEnvironmentsResponder>()
                .WithDescription("Takes an array of environment IDs as the request body, uses the order of items in the array to sort the environments on the server. The ID of every environment must be specified.");

            // EnvironmentSortOrderWillBeAssignedRule is attached to creation only; the Modify
            // route below carries no such rule.
            Post["/environments"] = () =>
                Create<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>()
                    .WithRule(new EnvironmentSortOrderWillBeAssignedRule())
                    .WithDescription("Creates a new environment.");

            Put["/environments/{id}"] = () =>
                Modify<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>()
                    .WithDescription("Modifies an existing environment.");
                    
            Delete["/environments/{id}"] = () =>
                DeleteOnBackground<Core.Model.Environments.DeploymentEnvironment, EnvironmentResource>()
                    .WithDescription("Deletes an existing environment.");
        }
    }
}
