/*
 * Gathers into one immutable value everything a package-retention run on one deployment target
 * needs: the plan and step, the logging, clock and transient-error services, the retention
 * strategy factory, the guidance settings and callback, and the task, space, process and step
 * identifiers. It implements both the transient-error-detection and guidance props contracts, so a
 * single instance can be handed to code expecting either.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;
using NodaTime;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    /// <summary>
    /// Each positional parameter becomes an init-only property, and `with` copies an instance while
    /// replacing chosen values. Generated equality compares every member through its default
    /// comparer, so the services, the callback and RelatedDocumentIds usually compare by reference
    /// unless their types override Equals.
    /// </summary>
    public record PackageRetentionOnMachineTransientAndGuidanceProps(
        ExecutionPlan ExecutionPlan,
        BaseExecutionPlanner Planner,
        PlannedStep Step,
        ITaskLogFactory TaskLogFactory,
        ITransientErrorDetectionExecutor TransientErrorDetectionExecutor,
        ITransientErrorDetectedHandler TransientErrorDetectedHandler,
        IClock Clock,
        IdempotentCalamariCommand IdempotentCalamariCommand,
        CorrelationId TaskLogForActionAndTargetCorrelationId,
        ExecutionsDeploymentTarget DeploymentTarget,
        ServerTaskId ServerTaskId,
        SpaceId SpaceId,
        bool GuidanceIsEnabled,
        Action CallbackOnExcludeGuidance,
        BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
        IRunRetentionStrategyFactory RunRetentionStrategyFactory,
        ProcessExecutionId ProcessExecutionId,
        StepExecutionId StepExecutionId,
        string ActionName,
        bool ActionIsRequiredToRun,
        IReadOnlyCollection<string> RelatedDocumentIds,
        ILogger Logger) : ITransientErrorDetectionExecutionProps, IGuidanceExecutionProps;
}
