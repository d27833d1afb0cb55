/*
 * Bundles what transient error detection uses: the handler for detected errors, a clock, the
 * execution plan and the deployment target. It also carries a task log factory and the correlation
 * id of the task log for the action and target.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using NodaTime;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface ITransientErrorDetectionExecutionProps
{
    ITransientErrorDetectedHandler TransientErrorDetectedHandler { get; }

    /// <summary>
    ///     Provide a clock to get the current time using `clock.GetCurrentInstant()`
    /// </summary>
    IClock Clock { get; }

    ExecutionPlan ExecutionPlan { get; }
    CorrelationId TaskLogForActionAndTargetCorrelationId { get; }
    ExecutionsDeploymentTarget DeploymentTarget { get; }
    ITaskLogFactory TaskLogFactory { get; }
}
