/*
 * Declares a factory that picks a controller for a planned step. The controller executes that step
 * with props, a root task log, a trace parent and a cancellation token, and returns a
 * StepExecutionBase.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

public interface IPlannedStepControllerFactoryV2
{
    IPlannedStepControllerV2 GetFor(PlannedStep step);
}

public interface IPlannedStepControllerV2
{
    StepExecutionBase Execute(
        StepControllerProps props,
        ITaskLog rootTaskLog,
        PlannedStep plannedStep,
        TraceParent traceParent,
        CancellationToken cancellationToken);
}
