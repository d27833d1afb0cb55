/*
 * Returns one page of the deployment targets that belong to a given environment. Targets are
 * always ordered by name. Name, role and disabled filters are added to the database query. If any
 * health status, communication style, tenant or tenant tag filter is present, every matching row
 * is loaded and filtered in memory before paging, because the database cannot apply those filters.
 * Otherwise paging and the total count come from the database. The result is wrapped in a
 * collection resource with self, template and pagination links built from the same link template.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class EnvironmentsMachinesResponder : CustomQueryResponder<EnvironmentsMachinesResponder>
    {
        /// <summary>
        /// The environment ID comes from the route and is registered as required; Execute still
        /// rejects a blank value itself.
        /// </summary>
        static ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the environment", true);

        private readonly IOctopusRelationalStore store;
        private readonly IOctopusRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;

        public EnvironmentsMachinesResponder(IOctopusRelationalStore store,
            IOctopusRelationalTransaction transaction,
            RouteProvider routeProvider)
        {
            this.store = store;
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        /// <summary>
        /// Permission.None means this action does no permission check of its own.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            var environmentId = idParameter.GetValue(this);

            if (string.IsNullOrWhiteSpace(environmentId))
                return ErrorResponse.BadRequest("No environment ID was provided.");

            var skip = QueryString<int>("skip");
            // If the query string has no take value, the page size falls back to
            // Options.ItemsPerPage.
            var take = QueryString<int>("take", Options.ItemsPerPage);

            // EnvironmentIds is matched with LIKE through LikePipedParameter, so a target assigned
            // to several environments matches each of its IDs. Ordering by Name keeps pages stable
            // between requests.
            var machineQuery = transaction
                .Query<DeploymentTarget>()
                .Where("[EnvironmentIds] LIKE @environmentId").LikePipedParameter("environmentId", environmentId)
                .OrderBy("Name");

            string nameFilter = Request.Query.partialName;
            string roleFilter = Request.Query.roles;
            bool includeDisabled = Request.Query.isDisabled;

            // The filter rule is applied only when at least one of these filters is present. An
            // unfiltered request keeps the plain environment query.
            if (!string.IsNullOrEmpty(nameFilter) || !string.IsNullOrEmpty(roleFilter) || includeDisabled)
            {
                // ApplyQuery returns a looser builder type, so it is cast back to the ordered
                // builder that the later ToList(skip, take, out total) call needs.
                machineQuery = (IOrderedQueryBuilder<DeploymentTarget>)SearchMachinesByFilterRule.ApplyQuery(machineQuery, null, nameFilter, roleFilter, includeDisabled);
            }

            // Tag sets and tenants are read from the full-table cache. The tenant filter needs
            // them to resolve tenant IDs and tags.
            var (tagSets, tenants) = store.FullTableCache.ForReadingOnly.Get<TagSet, Tenant>(transaction.ApplyChecksToResultsOnly());
            var tagSetList = new DocumentList<TagSet>(tagSets);

            string healthStatus = Request.Query.healthStatuses;
            string commStyles = Request.Query.commStyles;
            string tenantIds = Request.Query.tenantIds;
            string tenantTags = Request.Query.tenantTags;

            int total;
            List<DeploymentTarget> machines;
            // Any one of these four filters moves paging out of SQL.
            if (!string.IsNullOrWhiteSpace(healthStatus) ||
                !string.IsNullOrWhiteSpace(commStyles) ||
                !string.IsNullOrWhiteSpace(tenantIds) ||
                !string.IsNullOrWhiteSpace(tenantTags))
            {
                // All targets matched by the SQL query are loaded first. Total is the count after
                // in-memory filtering, so page math matches what is returned. For example, 50 rows
                // filtered down to 12 with skip 10 and take 5 gives total 12 and two items.
                var filteredMachines = machineQuery
                    .ToList()
                    .FilterByHealthStatusCsv(healthStatus)
                    .FilterByCommStyleCsv(commStyles)
                    .FilterByTenants(transaction, tenantIds, tenantTags, tagSetList, tenants.ToList())
                    .ToList();
                total = filteredMachines.Count;
                machines = filteredMachines
                    .Skip(skip)
                    .Take(take)
                    .ToList();
            }
            else
            {
                // Without in-memory filters, the database applies skip and take and reports the
                // unpaged total through the out parameter.
                machines = machineQuery.ToList(skip, take, out total);
            }


            // The self link carries the environment ID, and the template link has no values. The
            // pagination links reuse the same template with each page's skip and take.
            return Response.AsOctopusJson(Collection<DeploymentTargetResource>(machines,
                take,
                total,
                LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {
                            id = environmentId
                        })).Add("Template",
                        ResolveLink(Options.GetLinkTemplate(routeProvider), null))
                    .Pagination((s, t) =>
                        ResolveLink(Options.GetLinkTemplate(routeProvider), environmentId, s, t),
                        skip,
                        take,
                        total)));
        }
    }
}
