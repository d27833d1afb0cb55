/*
 * Counts, for telemetry, the scope entries on tenant variables that are marked as scoped and owned
 * by a library variable set. Both public methods build a query over one space or all space
 * partitions, pass it to CountCommonVariableScopes, and return a one-entry dictionary keyed by
 * TelemetryKey.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TenantCommonVariableScopingCollector : ISpaceTelemetryCollectionCollector
    {
        readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;

        public TenantCommonVariableScopingCollector(IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore)
        {
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
        }

        public string TelemetryKey => "tenantcommonvariablescopings";

        /// <summary>
        /// Counts scope entries rather than variables: SelectMany flattens each variable's
        /// VariableScopes, so one matching variable with three scopes adds 3, and one whose scope
        /// list is empty adds 0 even though IsScoped is true. With no matching variables the result
        /// is 0.
        /// </summary>
        async Task<int> CountCommonVariableScopes(IQueryable<TenantVariable> tenantVariableQuery,
            CancellationToken cancellationToken)
        {
            // Both filters must pass, so unscoped variables and those with any other owner type
            // are excluded before flattening.
            return await tenantVariableQuery
                .Where(tenantVariable => tenantVariable.IsScoped)
                .Where(tenantVariable => tenantVariable.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet)
                .SelectMany(tenantVariable => tenantVariable.VariableScopes)
                .CountAsync(cancellationToken);
        }

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var tenantVariableQuery = tenantVariableDocumentStore.ForSpace(spaceId)
                .Query();
            var count = await CountCommonVariableScopes(tenantVariableQuery, cancellationToken);

            // The key is TelemetryKey itself with no suffix, unlike the dotted keys of the
            // mismatch collector.
            return new()
            {
                { TelemetryKey, count },
            };
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var tenantVariableQuery = tenantVariableDocumentStore.ForAllSpacePartitions()
                .Query();

            // Counting across every partition in one query gives the same number as adding up the
            // per-space counts.
            var count = await CountCommonVariableScopes(tenantVariableQuery, cancellationToken);

            return new()
            {
                { TelemetryKey, count },
            };
        }
    }
}
