/*
 * Builds the execution object for a package-acquisition planned step. It looks up the step's own
 * task log to reuse its correlation id, then returns a new PackageAcquisitionExecution carrying a
 * fresh execution id, the planned step, the caller's trace parent and a random span id.
 */
using System.Diagnostics;
using System.Threading;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

public class AcquirePackagesStepControllerV2 : IPlannedStepControllerV2
{
    public StepExecutionBase Execute(StepControllerProps props, ITaskLog rootTaskLog, PlannedStep plannedStep, TraceParent traceParent, CancellationToken cancellationToken)
    {
        var taskLog = props.TaskLogFactory.GetTaskLog(plannedStep);

        // A new StepExecutionId and a new random span id are made on every call, so two calls for
        // the same planned step yield two distinct executions.
        return new PackageAcquisitionExecution(
            new StepExecutionId(),
            taskLog.CorrelationId.ToCorrelationId(),
            plannedStep,
            traceParent,
            ActivitySpanId.CreateRandom());
    }
}
