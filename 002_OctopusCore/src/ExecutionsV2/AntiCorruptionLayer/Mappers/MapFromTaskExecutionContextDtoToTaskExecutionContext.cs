/*
 * Chooses the core task execution context by execution type, and deployments and runbook runs each
 * get their own context. The generic execution id is converted to the matching typed id, and the
 * other fields are copied the same way. Any other type throws.
 */
using Octopus.Core.Orchestration;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromTaskExecutionContextDtoToTaskExecutionContext
{
    public static ITaskExecutionContext Map(TaskExecutionContextDto dto)
    {
        // Both branches pass the same nine arguments in the same order, so a new field has to be
        // added to each branch.
        return dto.ExecutionType switch
        {
            //Core domain is unaware of ExecutionsV2 as a namespace, therefore we send the explicit deployment context.
            ExecutionType.Deployment => new DeploymentTaskExecutionContext(dto.ExecutionId.ToDeploymentId(), dto.ServerTaskId, dto.ProjectId, dto.EnvironmentId, dto.ActionId, dto.TenantId, dto.TargetId, dto.SpaceId, dto.SensitiveValues),
            ExecutionType.Runbook => new RunbookRunTaskExecutionContext(dto.ExecutionId.ToRunbookRunId(), dto.ServerTaskId, dto.ProjectId, dto.EnvironmentId, dto.ActionId, dto.TenantId, dto.TargetId, dto.SpaceId, dto.SensitiveValues),
            _=> throw new InvalidOperationException("Task execution context must be for either a deployment or runbook run.")
        };
    }
}
