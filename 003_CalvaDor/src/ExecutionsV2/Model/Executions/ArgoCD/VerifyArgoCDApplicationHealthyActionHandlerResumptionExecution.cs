/*
 * Resumes a paused Argo CD health verification action once its interruption has been handled.
 * ShouldResume returns true only when the action context contains "InterruptionId", the key that
 * the starting execution writes. StartInternal rebuilds the action command from the planned action
 * through the deployment planner and reads the interruption id from that command's context. It
 * finds the matching ExecutionsArgoCDApplicationSyncInterruption among the step's interruptions
 * and hands it to VerifyArgoCDApplicationHealthyActionHandlerResumptionCompleter, which produces
 * the outcome. All of the work finishes in StartInternal, so message handling throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public class
        VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution : ActionResumptionExecution
    {
        private VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution(
            GuidanceExecutionId guidanceExecutionId) : this(new ActionResumptionExecutionId(), guidanceExecutionId,
            0, string.Empty, string.Empty)
        {
        }

        protected VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution(ActionResumptionExecutionId id,
            GuidanceExecutionId guidanceExecutionId, int ordinalIndex, string stepId,
            string actionId) : base(
            id, guidanceExecutionId, ordinalIndex, stepId, actionId)
        {
        }

        /// <summary>
        /// Each created execution gets a fresh ActionResumptionExecutionId; the guidance id,
        /// ordinal index, step id and action id are passed through unchanged.
        /// </summary>
        public static VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution Create(
            GuidanceExecutionId guidanceExecutionId,
            int ordinalIndex, string stepId, string actionId)
        {
            return new VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution(new ActionResumptionExecutionId(),
                guidanceExecutionId, ordinalIndex, stepId, actionId);
        }

        protected override async Task<ExecutionOutcome> StartInternal(ActionResumptionExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // No asynchronous work is done; the await only satisfies the async signature.
            await Task.CompletedTask;

            var taskLog = props.StepTaskLog;
            var renewedPlannedStep = props.PlannedAction;
            var deploymentPlanner = props.StepResumptionExecutionProps.StepExecutionProps.DeploymentPlanner;
            var tagTesterFactory = props.StepResumptionExecutionProps.StepExecutionProps.TagTesterFactory;
            var interruptions = props.StepResumptionExecutionProps.Interruptions;

            // The command is rebuilt from the renewed planned action, and the interruption id is
            // read from this rebuilt command's context.
            var actionCommand = deploymentPlanner.CreateCommand(renewedPlannedStep);


            // The literal must match the key the starting executions write and the one
            // ShouldResume tests.
            var executionsInterruptionId =
                new ExecutionsInterruptionId(actionCommand.Action.Context["InterruptionId"]);

            // Only sync interruptions are considered; SingleOrDefault yields null when none match
            // and throws when more than one has the same id.
            var interruption =
                GetExecutionsArgoCDApplicationSyncInterruption(executionsInterruptionId, interruptions);

            // A missing interruption becomes a Failed outcome that names the id, rather than an
            // exception.
            if (interruption == null)
            {
                return ExecutionOutcome.Failed(
                    KnownExecutionError.CreateGeneralError(
                        $"Could not find {nameof(ExecutionsArgoCDApplicationSyncInterruption)} '{executionsInterruptionId}'"));
            }

            var handler = new VerifyArgoCDApplicationHealthyActionHandlerResumptionCompleter();
            return handler.Complete(taskLog, actionCommand, tagTesterFactory, interruption);
        }

        private static ExecutionsArgoCDApplicationSyncInterruption? GetExecutionsArgoCDApplicationSyncInterruption(
            ExecutionsInterruptionId executionsInterruptionId,
            IEnumerable<ExecutionsBaseInterruption> interruptions)
        {
            return interruptions
                .OfType<ExecutionsArgoCDApplicationSyncInterruption>()
                .SingleOrDefault(x => x.Id == executionsInterruptionId);
        }

        protected override Task<ExecutionOutcome> HandleInternal(ActionResumptionExecutionProps props,
            IMessage message,
            IExecutionCancellation executionCancellation)
        {
            // Every call throws, because StartInternal always produces a final outcome.
            throw new NotSupportedException(
                "This should never happen! VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution should always be complete after Start() is called");
        }

        public override async Task<bool> ShouldResume(ActionCommand command,
            IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // The key's presence alone decides resumption; its value is not checked here.
            return command.Action.Context.ContainsKey("InterruptionId");
        }
    }
}
