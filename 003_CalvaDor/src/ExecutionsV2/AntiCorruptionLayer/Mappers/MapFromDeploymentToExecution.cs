/*
 * Converts a Deployment into an Execution in two steps: first to an execution DTO, then from that
 * DTO to the Execution model.
 */
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.Model.Projects;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentToExecution
{
    public static Execution Map(Deployment deployment)
    {
        var deploymentStepDto = MapFromDeploymentToExecutionDto.Map(deployment);
        var execution = MapFromExecutionDtoToExecution.Map(deploymentStepDto);
        return execution;
    }
}
