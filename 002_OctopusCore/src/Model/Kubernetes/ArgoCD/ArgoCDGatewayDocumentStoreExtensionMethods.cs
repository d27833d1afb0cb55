/*
 * Finds the gateway serving a given deployment environment, optionally narrowed to a tenant, and
 * throws ArgoCDGatewayNotFoundException when none matches.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public static class ArgoCDGatewayDocumentStoreExtensionMethods
    {
        public static async Task<ArgoCDGateway> GetByEnvironmentAndTenant(
            this IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> documentStore,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            CancellationToken cancellationToken
        )
        {
            var query = documentStore.Query().FilterByEnvironmentIds(new[] { environmentId });
            // With a null tenant id no tenant filter is applied, so any gateway serving the
            // environment can be returned.
            if (tenantId != null)
                query = query.Where(g => g.Tenants.Any(t => t.TenantId == tenantId));

            // The query has no ordering, so when several gateways match, which one comes first is
            // up to the store.
            var result = await query.FirstOrDefaultAsync(cancellationToken) ??
                         throw new ArgoCDGatewayNotFoundException(environmentId, tenantId!);

            return result;
        }
    }
}
