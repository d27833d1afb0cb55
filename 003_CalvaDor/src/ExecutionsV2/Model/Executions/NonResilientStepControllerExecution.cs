/*
 * Runs a planned step in a single pass by looking up its controller and executing it against the
 * deployment plan, with no resumption on later messages. StartStep wraps the controller call in
 * ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync and passes it the operation
 * cancellation token. HandleStep always throws, because this execution is never re-entered by a
 * message.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class NonResilientStepControllerExecution : StepExecutionBase
    {
        /// <summary>
        /// Held for the lifetime of the execution and handed to the controller when the step runs.
        /// </summary>
        private ITaskLog taskLog;
        private readonly IPlannedStepControllerFactory plannedStepControllers;

        public NonResilientStepControllerExecution(StepExecutionId id, PlannedStep plannedStep, ITaskLog taskLog, IPlannedStepControllerFactory plannedStepControllers, TraceParent traceParent, ActivitySpanId spanId)
            : base(id, plannedStep, plannedStep.LogContext.CorrelationId, traceParent, spanId)
        {
            this.taskLog = taskLog;
            this.plannedStepControllers = plannedStepControllers;
        }

        public override string StepType => "Non-resilient";

        public override async Task<ExecutionOutcome> StartStep(StepExecutionProps props, IExecutionCancellation executionCancellation)
        {
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async token =>
                {
                    // The controller is resolved only when the step starts, not when the execution
                    // is created. A null result becomes a PlannedStepControllerNotFoundException
                    // carrying the StepId in its exception data.
                    var controller = plannedStepControllers.GetFor(PlannedStep);
                    if (controller == null)
                    {
                        throw new PlannedStepControllerNotFoundException($"Unable to find a controller for the planned step")
                            .WithData("StepId", PlannedStep.StepId);
                    }

                    // Uses the token supplied by the outcome wrapper rather than reading the
                    // cancellation object directly.
                    await controller.Execute(props.DeploymentPlan, props.DeploymentPlanner, taskLog, PlannedStep, token);
                },
                executionCancellation.OperationCancellationToken);
        }

        public override Task<ExecutionOutcome> HandleStep(StepExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
        {
            throw new NotImplementedException("This class is only usable in the non-resilient pipeline, which does not support re-entrance.");
        }
    }
}
