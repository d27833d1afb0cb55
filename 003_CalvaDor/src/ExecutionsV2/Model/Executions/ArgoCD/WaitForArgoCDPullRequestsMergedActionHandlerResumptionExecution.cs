/*
 * Resumes an action that was paused until ArgoCD pull requests merge. ShouldResume accepts actions
 * whose context carries an InterruptionId. StartInternal rebuilds the action command from the
 * planned action and finds the matching pull-request completion interruption among the step's
 * interruptions. It then hands both, with the step task log and tag tester factory, to the
 * completer, which produces the outcome. StartInternal returns that outcome directly, and
 * HandleInternal throws on any message, so no follow-up messages are processed.
 */
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public class WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution : ActionResumptionExecution
    {
        public WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution(GuidanceExecutionId guidanceExecutionId)
            : base(guidanceExecutionId)
        {
        }

        public WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution(ActionResumptionExecutionId id, GuidanceExecutionId guidanceExecutionId, int ordinalIndex, string stepId, string actionId)
            : base(id, guidanceExecutionId, ordinalIndex, stepId, actionId)
        {
        }

        /// <summary>
        /// Supplies a newly constructed ActionResumptionExecutionId, while the five-argument
        /// constructor takes an existing one.
        /// </summary>
        public static WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution Create(GuidanceExecutionId guidanceExecutionId, int ordinalIndex, string stepId, string actionId)
        {
            return new WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution(new ActionResumptionExecutionId(), guidanceExecutionId, ordinalIndex, stepId, actionId);
        }

        protected override async Task<ExecutionOutcome> StartInternal(ActionResumptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // No step here is asynchronous. Awaiting a completed task keeps the method async, so
            // the synchronous result is wrapped in a Task.
            await Task.CompletedTask;

            var taskLog = props.StepTaskLog;
            var plannedAction = props.PlannedAction;
            var deploymentPlanner = props.StepResumptionExecutionProps.StepExecutionProps.DeploymentPlanner;
            var tagTesterFactory = props.StepResumptionExecutionProps.StepExecutionProps.TagTesterFactory;
            var interruptions = props.StepResumptionExecutionProps.Interruptions;
            var actionCommand = deploymentPlanner.CreateCommand(plannedAction);

            // Reads the same key that ShouldResume requires to be present.
            var interruptionId = new ExecutionsInterruptionId(actionCommand.Action.Context["InterruptionId"]);
            // If no interruption has this id, the result is null, which becomes a failed outcome
            // below rather than an exception. If two interruptions share the id, SingleOrDefault
            // throws.
            var pullRequestInterruption = interruptions.OfType<ExecutionsPullRequestCompletionInterruption>().SingleOrDefault(i => i.Id == interruptionId);
            if (pullRequestInterruption is null)
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Could not find {nameof(ExecutionsPullRequestCompletionInterruption)} '{interruptionId}'"));

            return WaitForArgoCDPullRequestsMergedActionHandlerResumptionCompleter.Complete(taskLog, actionCommand, tagTesterFactory, pullRequestInterruption);
        }

        protected override Task<ExecutionOutcome> HandleInternal(ActionResumptionExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            throw new System.NotSupportedException("This should never happen! WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution should always be complete after Start() is called");
        }

        public override async Task<bool> ShouldResume(ActionCommand command, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // Only the presence of the key is checked here. Whether a matching interruption exists
            // is tested later, in StartInternal.
            return command.Action.Context.ContainsKey("InterruptionId");
        }
    }
}
