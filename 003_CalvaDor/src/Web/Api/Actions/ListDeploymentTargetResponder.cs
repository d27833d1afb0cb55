/*
 * Serves a paged JSON list of deployment targets read from the relational store inside one
 * transaction. A name-ordered query is narrowed by ids and exact name. It is narrowed further by a
 * machine filter rule when environment ids, partial name, roles or the disabled flag are given. If
 * health statuses, communication styles, tenant ids or tenant tags are given, the matching rows
 * are loaded and filtered in memory before being counted and paged. Otherwise the store does the
 * paging and counting. The response carries self, template and pagination links.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.TagSets;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListDeploymentTargetResponder : CustomQueryResponder<ListDeploymentTargetResponder>
    {
        private readonly IOctopusRelationalStore relationalStore;
        private readonly RouteProvider routeProvider;

        public ListDeploymentTargetResponder(IOctopusRelationalStore relationalStore, RouteProvider routeProvider)
        {
            this.relationalStore = relationalStore;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            using (var transaction = relationalStore
                .BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, nameof(ListDeploymentTargetResponder) + ".Execute"))
            {
                // When these are absent from the query string, skip defaults to 0 and take
                // defaults to the configured items per page.
                var skip = QueryString("skip", 0);
                var take = QueryString("take", Options.ItemsPerPage);
                var ids = QueryString("ids");

                var query = transaction.Query<DeploymentTarget>()
                    .OrderBy(nameof(DeploymentTarget.Name));
                query.FilterModelsByIds(ids);

                var name = (string)Request.Query.name;
                query.SearchModelsByExactName(name);
                
                var environmentIds = (string)Request.Query.environmentIds;
                var partialName = (string)Request.Query.partialName;
                var roles = (string)Request.Query.roles;
                var isDisabled = (bool)Request.Query.isDisabled;

                // The filter rule runs only if at least one of these is set, so isDisabled being
                // false on its own leaves the query unchanged.
                if (!string.IsNullOrEmpty(environmentIds) || !string.IsNullOrEmpty(partialName) || !string.IsNullOrEmpty(roles) || isDisabled)
                {
                    // The rule's result is cast back so it can be reassigned to the ordered query
                    // variable that the store-side paging call below uses.
                    query = (IOrderedQueryBuilder<DeploymentTarget>)SearchMachinesByFilterRule.ApplyQuery(query, environmentIds, partialName, roles, isDisabled);
                }
                
                var tagSets = relationalStore.FullTableCache.ForReadingOnly.Get<TagSet>(transaction).ToList();
                // Tenants are read as a user with all permissions, so the tenant filter below
                // works over every tenant rather than only those the caller can see.
                var tenants = relationalStore.FullTableCache.ForReadingOnly.Get<Tenant>(transaction.AsUserWithAllPermissions()).ToList();
                
                var tagSetsLookup = new DocumentList<TagSet>(tagSets);

                var healthStatuses = (string)Request.Query.healthStatuses;
                var commStyles = (string)Request.Query.commStyles;
                var tenantIds = (string)Request.Query.tenantIds;
                var tenantTags = (string)Request.Query.tenantTags;

                int totalResults;
                List<DeploymentTarget> result = null;
                // These four filters run in memory, not in the database, so every row the query
                // matches is loaded before any of them is applied.
                if (!string.IsNullOrWhiteSpace(healthStatuses)
                    || !string.IsNullOrWhiteSpace(commStyles)
                    || !string.IsNullOrWhiteSpace(tenantIds)
                    || !string.IsNullOrWhiteSpace(tenantTags)
                )
                {
                    var filtered = query.ToList()
                        .FilterByHealthStatusCsv(healthStatuses)
                        .FilterByCommStyleCsv(commStyles)
                        .FilterByTenants(transaction, tenantIds, tenantTags, tagSetsLookup, tenants.ToList())
                        .ToList();
                    // The total is taken after filtering but before paging. For example, 30
                    // matches with skip 20 and take 10 give a total of 30 and a page of 10.
                    totalResults = filtered.Count;
                    // Skip and Take pick the page from the name order the query returned; the
                    // OrderBy after them only reorders that page.
                    result = filtered
                        .Skip(skip)
                        .Take(take)
                        .OrderBy(t => t.Name)
                        .ToList();
                }
                else
                {
                    // Here the store pages the query itself and reports the total match count
                    // through the out parameter.
                    result = query.ToList(skip, take, out totalResults);
                }

                // The pagination links are built from the same skip, take and total, so they match
                // the page returned.
                return Response.AsOctopusJson(Collection<DeploymentTargetResource>(result, take, totalResults,
                        LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new { id = (string)null }))
                            .Add("Template", base.ResolveLink(Options.GetLinkTemplate(routeProvider), (object)null))
                            .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), null, s, t), skip, take, totalResults),
                        null),
                    HttpStatusCode.OK);
            }
        }
    }
}
