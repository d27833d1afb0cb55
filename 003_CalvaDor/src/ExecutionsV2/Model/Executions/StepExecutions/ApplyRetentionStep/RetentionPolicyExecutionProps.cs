/*
 * Carries the inputs of one retention-policy step run against a single deployment target: ids,
 * services, the execution plan, the retention settings and both cleaners. As a positional record,
 * each constructor parameter becomes a read-only property, and the record exposes them through the
 * transient-error-detection and guidance props interfaces. The computed members below derive their
 * values from those inputs on each read instead of storing them.
 */
#nullable enable
using System;
using System.Collections.Generic;
using NodaTime;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Core.Resources;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public record RetentionPolicyExecutionProps(
        ProcessExecutionId ProcessExecutionId,
        StepExecutionId StepExecutionId,
        BaseTagTesterFactory TagTesterFactory,
        ITaskLogFactory TaskLogFactory,
        ITransientErrorDetectedHandler TransientErrorDetectedHandler,
        IClock Clock,
        ExecutionPlan ExecutionPlan,
        CorrelationId TaskLogForActionAndTargetCorrelationId,
        ExecutionsDeploymentTarget DeploymentTarget,
        ServerTaskId ServerTaskId,
        IReadOnlyCollection<string> RelatedDocumentIds,
        bool GuidanceIsEnabled,
        Action CallbackOnExcludeGuidance,
        BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
        string RetentionPolicySet,
        int RetentionPeriodQuantityToKeep,
        RetentionUnit RetentionPeriodUnit,
        CorrelationId ChildBlockCorrelationId,
        IRetentionPolicyCleaner RetentionPolicyCleaner,
        FROZEN_NonResilientRetentionPolicyCleaner FrozenRetentionPolicyCleaner,
        ExecutionFeatureToggles ExecutionFeatureToggles,
        IConfigurationReadModel ConfigurationReadModel,
        Serilog.ILogger Logger)
    : ITransientErrorDetectionExecutionProps, IGuidanceExecutionProps
{
    /// <summary>
    /// Read through the plan on each access, so it always matches the plan passed in.
    /// </summary>
    public SpaceId SpaceId => ExecutionPlan.Execution.SpaceId;
    /// <summary>
    /// Each read calls Create again with the child block correlation id, not the action-and-target
    /// one, so callers wanting one log should keep the result.
    /// </summary>
    public ITaskLog TaskLog => TaskLogFactory.Create(ChildBlockCorrelationId);
    /// <summary>
    /// A target named web-01 yields "Apply retention policy on web-01".
    /// </summary>
    public string ActionName => $"Apply retention policy on {DeploymentTarget.Name}";
    public bool ActionIsRequiredToRun => true;
}
