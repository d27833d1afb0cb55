/*
 * Builds the execution for a release-package-locks planned step. It follows the same shape as the
 * acquire controller but goes through the ReleasePackageLocksStepExecution.Create factory rather
 * than a constructor.
 */
using System.Diagnostics;
using System.Threading;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.Model.Duplicated
{
    public class ReleasePackageLocksStepControllerV2 : IPlannedStepControllerV2
    {
        public StepExecutionBase Execute(StepControllerProps props, ITaskLog rootTaskLog, PlannedStep plannedStep, TraceParent traceParent, CancellationToken cancellationToken)
        {
            var taskLog = props.TaskLogFactory.GetTaskLog(plannedStep);

            // The correlation id comes from the step's own task log, not from rootTaskLog, and a
            // new random span id is generated on every call.
            return ReleasePackageLocksStepExecution.Create(
                plannedStep,
                taskLog.CorrelationId.ToCorrelationId(),
                traceParent,
                ActivitySpanId.CreateRandom());
        }
    }
}
