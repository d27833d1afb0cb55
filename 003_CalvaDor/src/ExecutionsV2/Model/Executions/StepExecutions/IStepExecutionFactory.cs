/*
 * Creates the StepExecutionBase for a planned step from the task controller props, a task log and
 * a trace parent. It takes an IExecutionCancellation instead of a plain cancellation token.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions;

public interface IStepExecutionFactory
{
    StepExecutionBase CreatePipelineSpecificStepExecution(
        ExecutionTaskControllerServiceProps props,
        PlannedStep plannedStep,
        ITaskLog taskLog,
        TraceParent traceParent,
        IExecutionCancellation executionCancellation);
}
