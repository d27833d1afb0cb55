/*
 * Produces step executions for the non-resilient pipeline. CreatePipelineSpecificStepExecution
 * first asks PlannedStepControllerFactory for a controller name, using the step id and the
 * offline-drop feature toggle, and returns null if there is none. Otherwise it wraps the step in a
 * NonResilientStepControllerExecution with a new id, the injected controller factory and a random
 * span id. The props and cancellation arguments are not used here.
 */
using System.Diagnostics;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions
{
    public class NonResilientStepExecutionFactory : IStepExecutionFactory
    {
        private readonly IPlannedStepControllerFactory plannedStepControllers;
        private readonly UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle;

        public NonResilientStepExecutionFactory(IPlannedStepControllerFactory plannedStepControllers, UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
        {
            this.plannedStepControllers = plannedStepControllers;
            this.useCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
        }

        public StepExecutionBase CreatePipelineSpecificStepExecution(
            ExecutionTaskControllerServiceProps props,
            PlannedStep plannedStep,
            ITaskLog taskLog,
            TraceParent traceParent,
            IExecutionCancellation executionCancellation)
        {
            // Check if this step is supported by the non-resilient pipeline.
            if (PlannedStepControllerFactory.ControllerName(plannedStep.StepId, useCommonOfflineDropFeatureToggle) == null)
            {
                // Null means this pipeline cannot run the step, so callers must be prepared for a
                // null result.
                return null;
            }

            // Only the name is checked here; the actual controller lookup happens in StartStep,
            // where a missing controller raises an exception.
            return new NonResilientStepControllerExecution(new(), plannedStep, taskLog, plannedStepControllers, traceParent, ActivitySpanId.CreateRandom());
        }
    }
}
