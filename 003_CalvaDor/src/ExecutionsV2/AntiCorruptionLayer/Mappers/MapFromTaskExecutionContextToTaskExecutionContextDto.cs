/*
 * Converts a task execution context into its DTO by pattern matching on the concrete context type.
 * Deployment and runbook run contexts fill the same fields, differing only in which id becomes the
 * execution id and in the `ExecutionType`. Any other type, including null, throws.
 */
using System;
using Octopus.Core.Orchestration;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromTaskExecutionContextToTaskExecutionContextDto
{
    public static TaskExecutionContextDto Map(ITaskExecutionContext context)
    {
        // The deployment check runs first, so a context matching both patterns would take this
        // branch. The deployment id's `Value` becomes the execution id.
        if (context is DeploymentTaskExecutionContext deploymentCtx)
            return new TaskExecutionContextDto(deploymentCtx.DeploymentId.Value.ToModellingExecutionId(),
                ExecutionType.Deployment,
                deploymentCtx.ServerTaskId,
                deploymentCtx.ProjectId,
                deploymentCtx.SpaceId,
                deploymentCtx.EnvironmentId,
                deploymentCtx.ActionId,
                deploymentCtx.TenantId,
                deploymentCtx.TargetId,
                deploymentCtx.SensitiveValues);

        // Runbook runs use the runbook run id as the execution id and tag the DTO with
        // `ExecutionType.Runbook`.
        if (context is RunbookRunTaskExecutionContext runbookRunCtx)
            return new TaskExecutionContextDto(runbookRunCtx.RunbookRunId.Value.ToModellingExecutionId(),
                ExecutionType.Runbook,
                runbookRunCtx.ServerTaskId,
                runbookRunCtx.ProjectId,
                runbookRunCtx.SpaceId,
                runbookRunCtx.EnvironmentId,
                runbookRunCtx.ActionId,
                runbookRunCtx.TenantId,
                runbookRunCtx.TargetId,
                runbookRunCtx.SensitiveValues);

        // A null context also reaches this line, because `is` patterns never match null.
        throw new InvalidOperationException($"Task execution context must be for either a deployment or runbook run.");
    }
}
