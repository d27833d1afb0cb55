/*
 * Exposes a tenant variable's scope as a collection of deployment environment IDs.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Tenants.MessageContracts;

public interface ITenantVariableScope
{
    ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; }
}
