/*
 * Bundles the inputs one planned step needs into a single immutable value: the plan and its
 * planner, the step, task log and transient error services, a clock, task, space, process and step
 * identifiers, guidance settings, a retention strategy factory and a logger.
 */
using NodaTime;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;
using Serilog;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

/// <summary>
/// With an empty body, the record adds no validation, so every argument, null included, is stored
/// as given, and two instances are equal only when all sixteen components are equal.
/// </summary>
public record PackageRetentionProps(
    ExecutionPlan ExecutionPlan,
    BaseExecutionPlanner Planner,
    PlannedStep Step,
    ITaskLogFactory TaskLogFactory,
    ITransientErrorDetectionExecutor TransientErrorDetectionExecutor,
    ITransientErrorDetectedHandler TransientErrorDetectedHandler,
    IClock Clock,
    ServerTaskId ServerTaskId,
    SpaceId SpaceId,
    BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
    IRunRetentionStrategyFactory RunRetentionStrategyFactory,
    bool GuidanceIsEnabled,
    IReadOnlyCollection<string> GuidanceRelatedDocumentIds,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    ILogger Logger)
{
}
