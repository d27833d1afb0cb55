/*
 * Turns a deployment environment into the execution environment DTO, carrying its name and
 * dynamic-infrastructure flag.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromDeploymentEnvironmentBaseToExecutionEnvironmentDto
{
    public static ExecutionEnvironmentDto Map(DeploymentEnvironmentBase deploymentEnvironmentBase)
    {
        // GetEnvironmentIds returns a pair of ids. The first fills the DTO's leading id argument,
        // and the second is passed last, after the flag.
        var (firstOrEnvironmentId, secondEnvironmentId) = deploymentEnvironmentBase.GetEnvironmentIds();
        return new ExecutionEnvironmentDto(firstOrEnvironmentId,
            deploymentEnvironmentBase.Name,
            deploymentEnvironmentBase.AllowDynamicInfrastructure,
            secondEnvironmentId);
    }    
}
