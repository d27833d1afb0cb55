/*
 * Bundles into one positional record the task logging, plan, read models, planner, worker leases,
 * feature toggles and action resumption factory, together with the process execution and server
 * task ids, creation instant and cancel/pause flags.
 */
using JetBrains.Annotations;
using NodaTime;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2;

/// <summary>
/// Each positional parameter becomes a property, and equality compares all of them;
/// ExecutionMetrics is annotated as possibly null, so check it before use.
/// </summary>
public record ProcessCompletionExecutionProps(
    ITaskLogFactory TaskLogFactory,
    ITaskLog ServerTaskLog,
    ExecutionPlan Plan,
    OctopusInstanceEnvironment OctopusInstanceEnvironment,
    Instant Created,
    Seams Seams,
    ITaskContext TaskContext,
    ExecutionFeatureToggles ExecutionFeatureToggles,
    ReadModels ReadModels,
    IActionResumptionExecutionFactory ActionResumptionExecutionFactory,
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    WorkerLeases WorkerLeases,
    bool IsCancelling,
    bool IsPaused,
    [CanBeNull] ExecutionMetrics ExecutionMetrics,
    BaseExecutionPlanner Planner);
