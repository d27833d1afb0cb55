/*
 * Request body naming the environment, and optionally the tenant, to preview a deployment against.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

public class DeploymentPreviewRequest
{
    public DeploymentEnvironmentId EnvironmentId { get; set; } = default!;
    public TenantId? TenantId { get; set; }
}
