using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using ExecutionPlan = CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionPlan;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

/// <summary>
/// This used to be part of <see cref="ExecutionTaskControllerServiceProps"/> but we wanted to break down
/// what properties were needed for each task controller, and this made no sense to be part of that group.
/// Not that this is a good home for that, see <see cref="ExecutionStepExecutionMarshaller"/> but not sure what
/// would be better...
/// </summary>
public interface IStepExecutionPropsFactory
{
    /// <summary>
    /// Builds the props for one step execution. It takes the pauser, worker leases and metrics for
    /// the process execution, along with the space and project names used in logs. The cancellation
    /// token covers the whole operation, not only this call.
    /// </summary>
    Task<StepExecutionProps> Create(
        ExecutionPlan plan,
        IGuidanceState guidanceState,
        BaseExecutionPlanner planner,
        ITaskLogFactory taskLogFactory,
        ITaskContext taskContext,
        IProcessExecutionPauser processExecutionPauser,
        IReadOnlyCollection<TenantTag> tags,
        ProcessExecutionProps processExecutionProps,
        ProcessExecutionId processExecutionId,
        WorkerLeases workerLeases,
        SpaceId spaceId,
        string spaceName,
        string projectName,
        CorrelationId serverTaskCorrelationId,
        ExecutionMetrics executionMetrics,
        CancellationToken operationCancellationToken);
}
