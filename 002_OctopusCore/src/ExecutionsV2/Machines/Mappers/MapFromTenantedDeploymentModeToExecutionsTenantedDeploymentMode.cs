/*
 * Translates the tenanted deployment mode into the matching executions enum.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromTenantedDeploymentModeToExecutionsTenantedDeploymentMode
{
    public static ExecutionsTenantedDeploymentMode Map(TenantedDeploymentMode mode)
    {
        // The three named modes map one to one. Any other value, for example an out-of-range cast,
        // throws InvalidOperationException.
        return mode switch
        {
            TenantedDeploymentMode.TenantedOrUntenanted => ExecutionsTenantedDeploymentMode.TenantedOrUntenanted,
            TenantedDeploymentMode.Untenanted => ExecutionsTenantedDeploymentMode.Untenanted,
            TenantedDeploymentMode.Tenanted => ExecutionsTenantedDeploymentMode.Tenanted,
            _ => throw new InvalidOperationException($"Unable to map {mode} to ExecutionsTenantedDeploymentMode")
        };
    }
}
