/*
 * Converts a deployment environment into an execution environment in two stages: first into an
 * intermediate DTO, then from that DTO into the execution model.
 */
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Model.Environments;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class ExecutionEnvironmentMapper
{
    public static ExecutionEnvironment Map(DeploymentEnvironmentBase deploymentEnvironmentBase)
    {
        return MapFromExecutionEnvironmentDtoToExecutionEnvironment.Map(
            MapFromDeploymentEnvironmentBaseToExecutionEnvironmentDto.Map(deploymentEnvironmentBase));
    }
}
