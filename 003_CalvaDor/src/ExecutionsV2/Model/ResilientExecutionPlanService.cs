/*
 * Builds an execution plan only from the data carried by one start-execution command, with no
 * lookups. CreateOrResumePlan copies the manifest variables into a fresh variable collection. It
 * assembles a deployment manifest from the execution's project, environment, channel and tenant
 * ids plus the tenant tags. It then maps each DTO in the command to its domain type and passes
 * everything, with a new deployment state, to the plan factory.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionPlanService(StartExecutionCommand startExecutionCommand)
{
    public async Task<ExecutionPlan> CreateOrResumePlan(ITaskLog taskLog,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        var projectVariables = new VariableCollection();
        // The collection is created on each call, so adding to it later does not change the
        // command's own variable list.
        projectVariables.AddRange(startExecutionCommand.ManifestVariables);
        var deploymentManifest = new DeploymentManifest(projectVariables,
                startExecutionCommand.ExecutionDto.ProjectId,
                startExecutionCommand.ExecutionDto.EnvironmentId,
                startExecutionCommand.ExecutionDto.ChannelId,
                startExecutionCommand.ExecutionDto.TenantId,
                startExecutionCommand.TenantTags?.Tags
                    is not null
                    ? [.. startExecutionCommand.TenantTags.Tags]
                    : new());
        var execution = MapFromExecutionDtoToExecution.Map(startExecutionCommand.ExecutionDto);
        var executionProcess = MapFromExecutionDtoArgumentsToExecutionProcess.Map(startExecutionCommand.ExecutionProcessDto);
        // The plan always starts from a freshly constructed deployment state, so no earlier state
        // is carried in.
        var deploymentState = new DeploymentState();
        var executionEnvironment = MapFromExecutionEnvironmentDtoToExecutionEnvironment.Map(startExecutionCommand.ExecutionEnvironmentDto);
        var deploymentConnectivityPolicy =
            MapFromDeploymentConnectivityPolicyDtoToExecutionsDeploymentConnectivityPolicy.Map(startExecutionCommand.DeploymentConnectivityPolicyDto);
        return ExecutionPlanFactory.Create(execution,
            executionProcess,
            deploymentState,
            deploymentManifest,
            startExecutionCommand.TenantTags,
            startExecutionCommand.TenantName,
            executionEnvironment,
            deploymentConnectivityPolicy,
            execution.ProjectId);
    }
}
