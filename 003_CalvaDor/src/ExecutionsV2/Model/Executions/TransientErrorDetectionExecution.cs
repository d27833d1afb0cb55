/*
 * Wraps an inner execution and inspects every outcome it returns from Start or Handle. An outcome
 * is treated as a skippable transient failure only when it has finished with an error, a
 * deployment target is set, the error is classed as transient, and the target may be skipped under
 * the plan's connectivity policy. In that case the target is removed from the execution plan, a
 * TransientErrorDetectedServiceBusEvent is passed to the props' handler, and the handler's outcome
 * replaces the inner one while keeping the inner outcome's messages. Every other outcome passes
 * through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Plumbing;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class TransientErrorDetectionExecution<TProps, TExecution> : CompletableGenericExecution<TProps>
        where TProps : ITransientErrorDetectionExecutionProps 
        where TExecution : IGenericExecution<TProps>
    {
        /// <summary>
        /// Leaves Execution as default, so it must hold a value before StartInternal or
        /// HandleInternal runs, since both call into it.
        /// </summary>
        protected TransientErrorDetectionExecution(TransientErrorDetectionExecutionId id)
        {
            Id = id;
            Execution = default!;
        }

        protected TransientErrorDetectionExecution(TransientErrorDetectionExecutionId id, TExecution execution)
        {
            Id = id;
            Execution = execution;
        }

        public TransientErrorDetectionExecutionId Id { get; private set; }

        public TExecution Execution { get; private set; }
        public byte[] DataVersion { get; private set; }

        /// <summary>
        /// Start and Handle share the same post-processing, so the two entry points apply the same
        /// transient-error rule.
        /// </summary>
        protected override async Task<ExecutionOutcome> StartInternal(TProps props, IExecutionCancellation executionCancellation)
        {
            var callOutcome = await Execution.Start(props, executionCancellation);
            return await ProcessExecutionOutcome(props, callOutcome, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(TProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            var callOutcome = await Execution.Handle(props, message, executionCancellation);
            return await ProcessExecutionOutcome(props, callOutcome, executionCancellation);
        }

        private async Task<ExecutionOutcome> ProcessExecutionOutcome(TProps props, ExecutionOutcome executionOutcome, IExecutionCancellation executionCancellation)
        {
            if (ExecutionOnDeploymentTargetHasCompletedWithTransientErrorAndDeploymentTargetCanBeSkippedDuringDeployment(
                    executionOutcome,
                    props,
                    out var machineId,
                    out var executionError))
            {
                return await HandleTransientError(
                    props,
                    machineId,
                    executionError,
                    executionOutcome.Messages,
                    executionCancellation);
            }

            return executionOutcome;
        }

        /// <summary>
        /// The warning and the pretty-printed error go to the task log for this action and target.
        /// The machine is removed from the execution plan before the event is created and handled.
        /// </summary>
        private async Task<ExecutionOutcome> HandleTransientError(
            TProps props,
            MachineId deploymentTargetId,
            KnownExecutionError executionError,
            IEnumerable<IMessage> executionOutcomeMessages,
            IExecutionCancellation executionCancellation)
        {
            var logger = props.TaskLogFactory.Create(props.TaskLogForActionAndTargetCorrelationId);
            logger.Warn("The target machine is unavailable and the project allows skipping unavailable machines.");
            logger.Verbose(executionError.PrettyPrint());

            props.ExecutionPlan.RemoveMachineFromDeployment(deploymentTargetId);

            var evt = new TransientErrorDetectedServiceBusEvent(deploymentTargetId, props.Clock.GetCurrentInstant());
            var outcome = await props.TransientErrorDetectedHandler.Handle(evt, executionCancellation);
            // Messages produced by the inner execution are carried over so they are not lost when
            // the handler's outcome replaces it.
            return outcome.WithMessages(executionOutcomeMessages);
        }

        /// <summary>
        /// Returns true only when all four checks pass; both out values are null whenever it
        /// returns false.
        /// </summary>
        private static bool ExecutionOnDeploymentTargetHasCompletedWithTransientErrorAndDeploymentTargetCanBeSkippedDuringDeployment(
            ExecutionOutcome executionOutcome,
            TProps props,
            [NotNullWhen(true)] out MachineId? machineId,
            [NotNullWhen(true)] out KnownExecutionError? executionError)
        {
            machineId = null;
            executionError = null;
            // An outcome that is still executing, or that has no error, is not a finished failure,
            // so it is left to pass through.
            if (executionOutcome.Status == ExecutionStatus.Executing || !executionOutcome.HasError)
            {
                return false;
            }

            // With no deployment target there is no machine to skip.
            if (props.DeploymentTarget == null)
            {
                return false;
            }

            if (!TargetTransientErrorDetectionStrategy.IsTransient(executionOutcome.ExecutionError))
            {
                return false;
            }

            // The connectivity policy of the execution plan decides whether this target may be
            // dropped rather than failing the action.
            if (!props.DeploymentTarget.CanBeSkippedDuringDeployment(props.ExecutionPlan.ConnectivityPolicy))
            {
                return false;
            }

            machineId = props.DeploymentTarget.Id.ToMachineId();
            executionError = executionOutcome.ExecutionError;
            return true;
        }
    }
}
