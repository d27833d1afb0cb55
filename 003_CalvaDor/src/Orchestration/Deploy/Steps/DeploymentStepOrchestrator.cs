/*
 * Runs the actions of one deployment step on one machine, one at a time and in order. A
 * RunStepCommand creates the actor and stores the pending actions in persisted state.
 * StartNextAction then removes the first action, dispatches its start message and tracks it as the
 * supervised "Run Action" operation. That operation's completion calls StartNextAction again until
 * the list is empty and the step succeeds. Output-variable and retention events from the running
 * actions are relayed onward through the supervised activity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Server;
using Octopus.Platform.Deployment.Server.Manifest;
using Pipefish;
using Pipefish.Supervision;

namespace CalvaDor.Orchestration.Deploy.Steps
{
    public class StepOrchestrationState
    {
        public string DeploymentId { get; set; }
        public string StepId { get; set; }
        public string MachineId { get; set; }
        public List<StepAction> PendingActions { get; set; }
        /// <summary>
        /// True only when the step has exactly one action; that action then logs straight to the
        /// step's activity instead of to a child activity named for it.
        /// </summary>
        public bool FlattenActivities { get; set; }
    }

    [Description("Deployment Step")]
    public class DeploymentStepOrchestrator : Pipefish.PersistentActor<StepOrchestrationState>
        , ICreatedBy<RunStepCommand>
        , IReceive<RunStepCommand>
        , IReceiveAsync<OutputVariablesCollectedEvent>
        , IReceive<RetentionProcessingRequiredEvent>
    {
        private const string RunAction = "Run Action";
        private readonly IDeploymentActionRegistry registry;
        private readonly ISupervisedActivity supervised;

        public DeploymentStepOrchestrator(IDeploymentActionRegistry registry)
        {
            this.registry = registry;
            // Completion of each Run Action operation chains to the next action, which keeps the
            // actions strictly sequential.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config.Operation(RunAction)
                    .OnCompletion(StartNextAction);
            }));
        }

        public void Receive(RunStepCommand message)
        {
            Data = new StepOrchestrationState()
            {
                DeploymentId = message.DeploymentId,
                StepId = message.StepId,
                MachineId = message.MachineId,
                PendingActions = message.Actions,
                FlattenActivities = message.Actions.Count == 1
            };
            StartNextAction();
        }

        private void StartNextAction()
        {
            if (!Data.PendingActions.Any())
            {
                supervised.Succeed();
                return;
            }

            var action = Data.PendingActions.First();
            // The remaining actions are written back as a new list, so the persisted state no
            // longer holds the one being started; with three pending actions, two remain after
            // this line.
            Data.PendingActions = Data.PendingActions.Skip(1).ToList();
            var definition = registry.GetDefinition(action.ActionType);
            if (definition == null)
                throw new InvalidOperationException("Unrecognised action type: " + action.ActionType);

            var start = definition.CreateStartMessage(
                Data.FlattenActivities ? supervised.Activity.DefaultLogger : supervised.Activity.CreateChild(action.Name),
                Data.DeploymentId,
                action.ActionId,
                Data.MachineId,
                action.Package
                );

            var message = Dispatch(start);
            supervised.BeginOperation(RunAction, message.Id);
        }


        public async Task ReceiveAsync(OutputVariablesCollectedEvent message)
        {
            // Relays a fresh event with the same action id, variables and machine id, allowing up
            // to 60 minutes.
            await supervised.NotifyAsync(
                new OutputVariablesCollectedEvent(message.DeploymentActionId, message.Variables, message.MachineId),
                TimeSpan.FromMinutes(60));
        }

        public void Receive(RetentionProcessingRequiredEvent message)
        {
            supervised.Notify(new RetentionProcessingRequiredEvent(message.RetentionTokens, message.MachineId));
        }
    }
}
