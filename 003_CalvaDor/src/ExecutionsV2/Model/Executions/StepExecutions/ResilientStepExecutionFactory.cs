/*
 * Produces step executions for the resilient pipeline by asking a PlannedStepControllerFactoryV2,
 * created once per factory instance, for the step's controller. It returns null when no controller
 * exists. Otherwise the controller's Execute builds the StepExecutionBase from step controller
 * props derived from the task props, plus the task log, step, trace parent and operation
 * cancellation token.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Duplicated;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions
{
    public class ResilientStepExecutionFactory : IStepExecutionFactory
    {
        private readonly PlannedStepControllerFactoryV2 plannedStepControllers = new();

        public StepExecutionBase CreatePipelineSpecificStepExecution(
            ExecutionTaskControllerServiceProps props,
            PlannedStep plannedStep,
            ITaskLog taskLog,
            TraceParent traceParent,
            IExecutionCancellation executionCancellation)
        {
            var controller = plannedStepControllers.GetFor(plannedStep);
            if (controller == null)
            {
                return null;
            }

            // The value returned by Execute is the execution handed back to the caller; this
            // method adds nothing around it.
            var execution = controller.Execute(props.CreateStepControllerProps(),
                                               taskLog,
                                               plannedStep,
                                               traceParent,
                                               executionCancellation.OperationCancellationToken);
            return execution;
        }
    }
}
