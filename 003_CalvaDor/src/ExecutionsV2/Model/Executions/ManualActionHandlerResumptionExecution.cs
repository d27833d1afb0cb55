using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    /// <summary>
    /// Resumes an action paused for manual intervention and completes it in a single start, without
    /// waiting for further messages.
    /// </summary>
    public class ManualActionHandlerResumptionExecution : ActionResumptionExecution
    {
        // For NServiceBus deserialization
        private ManualActionHandlerResumptionExecution(GuidanceExecutionId guidanceExecutionId) : this(new ActionResumptionExecutionId(), guidanceExecutionId, default, string.Empty, string.Empty)
        {
        }

        protected ManualActionHandlerResumptionExecution(ActionResumptionExecutionId id, GuidanceExecutionId guidanceExecutionId, int ordinalIndex, string stepId, string actionId) : base(id, guidanceExecutionId, ordinalIndex, stepId, actionId)
        {
        }

        /// <summary>
        /// Each call gets a fresh execution id, so two calls with the same arguments still produce
        /// distinct executions.
        /// </summary>
        public static ManualActionHandlerResumptionExecution Create(GuidanceExecutionId guidanceExecutionId,
            int ordinalIndex, string stepId, string actionId)
        {
            return new ManualActionHandlerResumptionExecution(new ActionResumptionExecutionId(), guidanceExecutionId, ordinalIndex, stepId, actionId);
        }

        protected override async Task<ExecutionOutcome> StartInternal(ActionResumptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // Awaited only so the method stays async; all the work below is synchronous.
            await Task.CompletedTask;

            var taskLog = props.StepTaskLog;
            var plannedAction = props.PlannedAction;
            var planner = props.StepResumptionExecutionProps.StepExecutionProps.DeploymentPlanner;
            var tagTesterFactory = props.StepResumptionExecutionProps.StepExecutionProps.TagTesterFactory;
            var interruptions = props.StepResumptionExecutionProps.Interruptions;

            var command = planner.CreateCommand(plannedAction);

            // The pause id comes from the action context key "InterruptionId"; ShouldResume only
            // accepts commands carrying that key, so the lookup should not miss on actions routed
            // here.
            var executionsInterruptionId = new ExecutionsInterruptionId(command.Action.Context["InterruptionId"]);
            var executionsManualInterventionInterruption = GetManualInterventionInterruption(executionsInterruptionId, interruptions);

            // A missing pause fails the execution rather than throwing, so the step reports the
            // error through the normal outcome path.
            if (executionsManualInterventionInterruption == null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Could not find ExecutionsManualInterventionInterruption '{executionsInterruptionId}'"));
            }

            var completer = new ManualActionHandlerResumptionCompleter();
            // The whole resumption finishes here, which is why HandleInternal is never reached for
            // this execution.
            return completer.Complete(taskLog, command, tagTesterFactory, executionsManualInterventionInterruption);
        }

        private static ExecutionsManualInterventionInterruption GetManualInterventionInterruption(ExecutionsInterruptionId executionsInterruptionId,
            IEnumerable<ExecutionsBaseInterruption> interruptions)
        {
            // SingleOrDefault returns null when no manual intervention pause has this id, which
            // becomes a failed outcome, but it throws if two share the same id.
            return interruptions.OfType<ExecutionsManualInterventionInterruption>().SingleOrDefault(x => x.Id == executionsInterruptionId);
        }

        protected override Task<ExecutionOutcome> HandleInternal(ActionResumptionExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // The HandleInternal function is actually not used for deserialisation or resuming because we complete the ManualActionHandlerResumptionExecution in StartInternal.
            // We only created this class from the ActionResumptionExecutionFactory to leverage the existing deserialisation and resumption logic.
            // The overloaded HandleInternal is now just for completeness.
            throw new NotSupportedException("This should never happen! ManualActionHandlerResumptionExecution should always be complete after Start() is called");
        }

        public override async Task<bool> ShouldResume(ActionCommand command, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // Only pass onto action handlers to handle if it's a Manual intervention action handler
            // It would be cleaner for this class to determine whether the action handler is a manual intervention one instead of using a context value, but
            // we don't have easy access to the handler registry in this Execution. 
            return command.Action.Context.ContainsKey("InterruptionId");
        }
    }
}
