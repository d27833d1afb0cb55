/*
 * Translates the executions-side tenanted deployment mode into the model enum, matching members by
 * name one to one. A value outside the three handled members, such as an out-of-range cast
 * integer, throws InvalidOperationException that includes the value.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromExecutionsTenantedDeploymentModeToTenantedDeploymentMode
{
    public static TenantedDeploymentMode Map(ExecutionsTenantedDeploymentMode mode)
        => mode switch
        {
            ExecutionsTenantedDeploymentMode.TenantedOrUntenanted => TenantedDeploymentMode.TenantedOrUntenanted,
            ExecutionsTenantedDeploymentMode.Tenanted => TenantedDeploymentMode.Tenanted,
            ExecutionsTenantedDeploymentMode.Untenanted => TenantedDeploymentMode.Untenanted,
            _ => throw new InvalidOperationException($"Unable to map {mode} to TenantedDeploymentMode")
        };
}
