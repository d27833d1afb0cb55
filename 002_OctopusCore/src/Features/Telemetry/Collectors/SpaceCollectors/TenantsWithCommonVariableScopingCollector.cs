/*
 * Counts the distinct tenants that have at least one scoped tenant variable owned by a library
 * variable set, either for one space or across all space partitions. Both public methods build an
 * IQueryable from the read-only store and pass it to one shared private method. That method
 * applies the filters, projects tenant ids, removes duplicates and counts asynchronously with
 * cancellation. The result is returned under a single key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TenantsWithCommonVariableScopingCollector : ISpaceTelemetryCollectionCollector
    {
        readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;

        public TenantsWithCommonVariableScopingCollector(IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore)
        {
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
        }

        public string TelemetryKey => "tenantswithcommonvariablescoping";

        /// <summary>
        /// Takes a query that is already space-filtered, so the same filter chain serves both
        /// per-space and all-space collection. A tenant with several matching variables is counted
        /// once because of Distinct on TenantId; for example, tenant A with three such variables
        /// and tenant B with one gives 2.
        /// </summary>
        async Task<int> CountNumberOfTenantsWithCommonVariableScopings(IQueryable<TenantVariable> tenantVariableQuery, CancellationToken cancellationToken)
        {
            return await tenantVariableQuery.Where(tenantVariable => tenantVariable.IsScoped == true)
                                            .Where(tenantVariable => tenantVariable.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet)
                                            .Select(tenantVariable => tenantVariable.TenantId)
                                            .Distinct()
                                            .CountAsync(cancellationToken);
        }

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var query = tenantVariableDocumentStore.ForSpace(spaceId).Query();

            var variablesScopedToTenants = await CountNumberOfTenantsWithCommonVariableScopings(query, cancellationToken);

            return new Dictionary<string, object>
            {
                {TelemetryKey, variablesScopedToTenants}
            };
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var query = tenantVariableDocumentStore.ForAllSpacePartitions().Query();

            var variablesScopedToTenants = await CountNumberOfTenantsWithCommonVariableScopings(query, cancellationToken);

            return new Dictionary<string, object>
            {
                {TelemetryKey, variablesScopedToTenants}
            };
        }
    }
}
