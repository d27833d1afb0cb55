/*
 * Maps the space-scoped tenant HTTP API onto generic list, page, load, create, modify and delete
 * actions, plus custom actions and responders for the status, logo, variable and rule-test
 * endpoints. Chained rules narrow each generic action: they filter results, validate incoming
 * tenants or clear authorization caches. A route's behaviour is therefore its action plus every
 * rule attached to it. Both listings carry the same four project, tag, name and partial-name
 * filter rules.
 */
using System;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Core.Model.TagSets;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class TenantsNancyModule : OctopusNancyModule
    {
        public TenantsNancyModule() : base(RouteScoping.Space)
        {
            Get["/tenants/status"] = () => this.CustomAction<TenantsConfigurationGetAction>().WithDescription("Reports back the status of multi-tenancy");
            // Only the unpaged listing gets a data-version cache rule, which tracks both the
            // tenant and tag set tables, and an id filter rule. The paged listing below has
            // neither.
            Get["/tenants/all"] = () => this.ListAll<Tenant, TenantResource>("Name").WithDescription("Lists all of the tenants in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.").WithTableDataVersionCacheRule(new CompositeDataVersionTagProvider<Tenant, TagSet>()).WithIdFilterRule().WithRule(new FilterTenantsByProjectRule()).WithRule(new FilterTenantsByTagsRule()).WithRule(new FilterTenantsByNameRule()).WithRule(new SearchByPartialNameRule());

            Get["/tenants/variableset-test"] = () => this.CustomAction<TenantVariableSetTestAction>().WithDescription("Checks tenants for matching variable set rule");
            Get["/tenants/variables-missing"] = () => this.CustomAction<TenantVariablesMissingAction>().WithDescription("Returns list of tenants who are missing required variables");

            // Literal paths such as /tenants/status, /tenants/all and /tenants/tag-test sit beside
            // this capture. Nancy's resolver scores literal segments above captures, so those
            // paths are not taken as ids.
            Get["/tenants/{id}"] = () => this.Load<Tenant, TenantResource>().WithDescription("Gets a single tenant by ID.");
            Get["/tenants"] = () => this.Index<Tenant, TenantResource>("Name", false).WithDescription("Lists all of the tenants in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name, and returned 30 at a time.").WithRule(new FilterTenantsByProjectRule()).WithRule(new FilterTenantsByTagsRule()).WithRule(new FilterTenantsByNameRule()).WithRule(new SearchByPartialNameRule()).WithDefaultItemsPerPage().WithLinkTemplate<TenantRoutes>(r => r.Index);
            Post["/tenants"] = () => this.Create<Tenant, TenantResource>().WithDescription("Creates a new tenant.").WithRule(new TenantProjectEnvironmentsMustExistRule()).WithRule(new TenantProjectsMustExistRule()).WithRule(new InvalidateAuthCacheWhenConnectedProjectsChanges());
            // Only modification attaches the unmapped-variables rule. Creation shares the other
            // three rules, and every write route, delete included, carries the auth cache
            // invalidation rule.
            Put["/tenants/{id}"] =
                () =>
                    this.Modify<Tenant, TenantResource>().WithDescription("Modifies an existing tenant.")
                        .WithRule(new UnmappedTenantVariablesWillBeRemovedRule())
                        .WithRule(new TenantProjectEnvironmentsMustExistRule())
                        .WithRule(new TenantProjectsMustExistRule())
                        .WithRule(new InvalidateAuthCacheWhenConnectedProjectsChanges());
            Delete["/tenants/{id}"] = () => this.DeleteOnBackground<Tenant, TenantResource>().WithDescription("Deletes an existing tenant.").WithRule(new InvalidateAuthCacheWhenConnectedProjectsChanges());

            Get["/tenants/{id}/logo"] = () => this.CustomAction<TenantResource, TenantLogoGetResponder>().WithDescription("Gets the logo associated with the tenant.");
            // The chained assignment gives PUT and POST one shared handler, because a C#
            // assignment yields the assigned delegate.
            Put["/tenants/{id}/logo"] = Post["/tenants/{id}/logo"] = () => this.CustomAction<TenantResource, TenantLogoPutResponder>().WithDescription("Updates the logo associated with the tenant.");

            // Reads are typed with the tenant variable resource, while the PUT/POST handler below
            // is typed with the tenant resource.
            Get["/tenants/{id}/variables"] = () => this.CustomAction<TenantVariableResource, TenantVariablesGetResponder>().WithDescription("Gets all the available variables associated with the tenant.");
            Put["/tenants/{id}/variables"] = Post["/tenants/{id}/variables"] = () => this.CustomAction<TenantResource, TenantVariablesPutResponder>().WithDescription("Updates the variables associated with the tenant.");
            Get["/tenants/tag-test"] = () => this.CustomAction<TenantTagTestAction>().WithDescription("Checks tenants for matching tags rule");
        }
    }
}
