/*
 * Value record linking a gateway to one tenant id.
 */
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public record ArgoCDGatewayTenant(
        TenantId TenantId
    );
}
