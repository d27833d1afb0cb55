/*
 * Provides the shared lifecycle for an action that runs on a single tentacle. The start command
 * loads the deployment manifest, records the machine, action id and related document ids in
 * persisted data, and sends the subclass's command with a ten-minute timeout. When the done event
 * arrives, output variables and retention tokens are relayed upward. Created artifacts start a
 * supervised "Collect Artifacts" operation whose completion ends the action; without artifacts the
 * action succeeds at once. RecieveAndIgnore is registered so that ArtifactsCollectedEvent messages
 * get the Return intervention.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Deployment.Messages.Deploy.Collect;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Model;
using Pipefish;
using Pipefish.Core;
using Pipefish.Supervision;
using Pipefish.Transport;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Steps
{
    public class RecieveAndIgnore<TMessage>: Pipefish.Aspect where TMessage:IMessage 
    {
        /// <summary>
        /// Returns Return for any message whose body is TMessage and Skip for every other message.
        /// </summary>
        public override Intervention OnReceiving(Message message)
        {
            if (message.Body is TMessage)
                return Intervention.Return;
            return Intervention.Skip;
        }
    }

    public abstract class TentacleActionWithArtifacts<TData, TStartCommand, TDoneEvent>
        : Pipefish.PersistentActor<TData>
            , ICreatedByAsync<TStartCommand>
            , IReceiveAsync<TStartCommand>
            , IReceive<TDoneEvent>
        where TData : TentacleActionOrchestrationData, new()
        where TStartCommand : StartTentacleDeploymentActionCommand
        where TDoneEvent : class, IMessage, IMessageWithTentacleArtifacts
    {
        private readonly IDeploymentManifestLoader deploymentManifestLoader;
        private readonly IDocumentStore store;
        private const string RunActionOnTentacle = "Run Action on Tentacle";
        private const string CollectArtifacts = "Collect Artifacts";
        private readonly ISupervisedActivity supervised;

        /// <summary>
        /// Subclasses build the tentacle-specific command here from the already loaded manifest,
        /// the target machine and the resolved action.
        /// </summary>
        protected abstract ICorrelatedMessage CreateTentacleRunCommand(TStartCommand message, IDeploymentManifest manifest, Machine tentacle, DeploymentAction action);

        protected IActivity Activity
        {
            get { return supervised.Activity; }
        }

        protected TentacleActionWithArtifacts(IDeploymentManifestLoader deploymentManifestLoader, IDocumentStore store)
        {
            this.deploymentManifestLoader = deploymentManifestLoader;
            this.store = store;
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config.Operation(CollectArtifacts)
                    .OnCompletion(ActionCompleted);
            }));
            RegisterAspect<RecieveAndIgnore<ArtifactsCollectedEvent>>();
        }

        public async Task ReceiveAsync(TStartCommand message)
        {
            var manifest = await deploymentManifestLoader.LoadDeploymentManifest(message.DeploymentId);
            // The action id carries its step id, so the step is located in the project first and
            // the action is then found within it.
            var action = manifest.Project.GetStep(message.ActionId.StepId).FindAction(message.ActionId.Id);

            // Kept in the persisted data because the done event, handled later, relays and
            // collects under these ids.
            Data = new TData
            {
                MachineId = message.TentacleId,
                DeploymentActionId = message.ActionId.Id,
                RelatedDocumentIds = new ReferenceCollection { message.DeploymentId, manifest.Project.Id, manifest.Environment.Id }
            };
            
            // The target machine is looked up in the manifest's environment by the tentacle id
            // from the command.
            supervised.Notify(CreateTentacleRunCommand(message, manifest, manifest.Environment.FindMachine(message.TentacleId), action),new TimeSpan(0,10,0));
        }

        public void Receive(TDoneEvent message)
        {
            // Each kind of result is checked separately, so one event may relay variables,
            // retention tokens, both or neither before completion is decided.
            if (message.OutputVariables.Any())
            {
                supervised.Notify(new OutputVariablesCollectedEvent(Data.DeploymentActionId, message.OutputVariables, Data.MachineId));
            }

            if (message.RetentionTokens.Any())
            {
                supervised.Notify(new RetentionProcessingRequiredEvent(message.RetentionTokens, Data.MachineId));
            }

            if (message.CreatedArtifacts.Any())
            {
                // Artifacts are collected from the space the done event came from; returning here
                // leaves completion to the Collect Artifacts operation.
                StartArtifactCollection(message.GetMessage().From.Space, message.CreatedArtifacts);
                return;
            }
            ActionCompleted();
        }

        private void StartArtifactCollection(string space, List<TentacleArtifact> createdArtifacts)
        {
            var childLogger = Activity.CreateChild("Collect artifacts created on tentacle");
            var message = Dispatch(new StartArtifactCollectionCommand(childLogger, Data.RelatedDocumentIds, space, createdArtifacts));
            supervised.BeginOperation(CollectArtifacts, message.Id);
        }

        private void ActionCompleted()
        {
            supervised.Succeed();
        }
    }
}
