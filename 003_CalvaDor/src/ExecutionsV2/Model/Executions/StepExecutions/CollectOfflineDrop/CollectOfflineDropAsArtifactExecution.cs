/*
 * Models one target's offline-drop artifact step as a parallel execution that first zips the
 * target's staging directory into an artifact and then deletes that directory. Create resolves the
 * staging directory from the target's offline-drop batch and evaluates the artifact name template
 * against the target's read-only variables. Start asks the executor to collect the artifact, and
 * Handle reacts to the service-bus events for collection and deletion when either runs
 * asynchronously. Both paths reach ContinueAfterCollectingArtifact, so deletion begins only after
 * a successful collection. The execution completes once deletion succeeds.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop
{
    public class CollectOfflineDropAsArtifactExecution : IOctoParallelExecution<CollectOfflineDropAsArtifactExecutionProps>
    {
        public CollectOfflineDropAsArtifactExecution(
            CollectOfflineDropAsArtifactExecutionId id,
            CorrelationId correlationId,
            MachineId deploymentTargetId,
            string stagingDirectory,
            string artifactName)
        {
            Id = id;
            CorrelationId = correlationId;
            DeploymentTargetId = deploymentTargetId;
            StagingDirectory = stagingDirectory;
            ArtifactName = artifactName;
        }

        public CollectOfflineDropAsArtifactExecutionId Id { get; private set; }
        public CorrelationId CorrelationId { get; private set; }
        public string StagingDirectory { get; private set; }
        public string ArtifactName { get; private set; }
        public MachineId DeploymentTargetId { get; private set; }
        public byte[]? DataVersion { get; private set; }

        /// <summary>
        /// The parallel-execution identity is the string value of Id, paired with the same
        /// correlation id passed to the constructor.
        /// </summary>
        public string OctoParallelExecutionId => Id.Value;
        public CorrelationId OctoParallelCorrelationId => CorrelationId;

        public static Result<CollectOfflineDropAsArtifactExecution> Create(StepExecutionProps props, CollectOfflineDropAsArtifactExecutionId id, CorrelationId correlationId, ExecutionsDeploymentTarget deploymentTarget)
        {
            var targetManifest = props.DeploymentPlan.Manifest.GetTargetManifest(null, deploymentTarget, props.DeploymentPlan.Process, props.TagTesterFactory);
            // Only targets with an offline-drop endpoint are accepted, and any other endpoint type
            // throws. A failure to resolve the execution directory is instead returned as an error
            // result.
            if (deploymentTarget.Endpoint is not ExecutionsOfflineDropEndpoint offlineDropEndpoint)
                throw new InvalidExecutionStateException("The endpoint is not supported");

            // The batch combines the target id, its endpoint, the server task id and the home
            // directory. Its execution directory becomes the staging directory that is later
            // zipped and deleted.
            var offlineDropBatch = new OfflineDropBatch(deploymentTarget.Id, offlineDropEndpoint, props.ServerTaskId.Value, props.ConfigurationReadModel.GetHomeConfiguration().HomeDirectory);

            var readOnlyVariables = targetManifest.GetReadOnlyVariables();
            var executionDirectoryResult = offlineDropBatch.ExecutionDirectory(readOnlyVariables);
            if (executionDirectoryResult.HasError) return executionDirectoryResult.ToErrorResult<CollectOfflineDropAsArtifactExecution>();
            
            // Determine the name of the artifact
            var name = readOnlyVariables.HasAVariableUniqueToDeployments() ? SpecialVariables.Release.Number : SpecialVariables.RunbookSnapshot.Name;
            // The interpolated string turns each doubled brace into a single one, leaving a
            // variable template such as #{Octopus.Project.Name}, and only name is substituted now.
            // Deployments end with the release number variable and runbook runs with the snapshot
            // name. The tenant segment appears only when a tenant name is set. For example,
            // project Web, environment Prod, no tenant, machine M1 and release 1.2.0 give
            // Web.Prod.M1.1.2.0.zip.
            var artifactName =
                $"#{{Octopus.Project.Name}}.#{{Octopus.Environment.Name}}#{{if Octopus.Deployment.Tenant.Name}}.#{{Octopus.Deployment.Tenant.Name}}#{{/if}}.#{{Octopus.Machine.Name}}.#{{{name}}}.zip";
            // Evaluation errors are ignored, so only a null result aborts creation, and it does so
            // with an exception.
            var artifactNameValue = readOnlyVariables.EvaluateIgnoringErrors(artifactName) ?? throw new InvalidExecutionStateException("Expected artifact name.");
            return Result<CollectOfflineDropAsArtifactExecution>.CreateSuccess(new(id, correlationId, deploymentTarget.Id.ToMachineId(), executionDirectoryResult.Value, artifactNameValue));
        }

        public async Task<ExecutionOutcome> Start(CollectOfflineDropAsArtifactExecutionProps props, IExecutionCancellation executionCancellation)
        {
            ITaskLog taskLog = props.StepTaskLog;
            taskLog.Verbose("Creating artifact");

            // A new key is created on every call and handed to the executor with the collection
            // request.
            var attachmentKey = new ContentAttachmentKey();
            var result = await props.CollectOfflineDropAsArtifactExecutor.CollectArtifact(
                props.ProcessExecutionId,
                props.StepExecutionId,
                DeploymentTargetId,
                props.TaskId,
                attachmentKey,
                StagingDirectory,
                ArtifactName,
                taskLog,
                executionCancellation.OperationCancellationToken);

            // On failure, or while collection is still executing, the staging directory is kept
            // and the outcome is returned unchanged; only a completed collection deletes it now.
            if (!result.HasSucceeded) return result;

            // Collection that is still executing finishes later through a succeeded event in
            // Handle, which continues along this same path.
            return await ContinueAfterCollectingArtifact(props, executionCancellation);
        }

        public async Task<ExecutionOutcome> Handle(CollectOfflineDropAsArtifactExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;

            // Cancellation is checked before the message type, so even a success event yields a
            // cancelled outcome once cancelling has begun.
            if (executionCancellation.IsExecutionCancelling()) return ExecutionOutcome.ExecutionCancelled();

            switch (message)
            {
                // Collection finished asynchronously, and deletion of the staging directory starts
                // now, as it does in Start.
                case OfflineDropCollectArtifactSucceededServiceBusEvent:
                    return await ContinueAfterCollectingArtifact(props, executionCancellation);

                case OfflineDropCollectArtifactFailedServiceBusEvent eventOfflineDropCollectArtifactFailed:
                    return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(eventOfflineDropCollectArtifactFailed.Error));

                case OfflineDropDeleteStagingDirectorySucceededServiceBusEvent:
                    return ExecutionOutcome.Complete();

                case OfflineDropDeleteStagingDirectoryFailedServiceBusEvent eventOfflineDropDeleteStagingDirectoryFailed:
                    return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(eventOfflineDropDeleteStagingDirectoryFailed.Error));
            }

            // Messages of any other type leave the execution running without changing its state.
            return ExecutionOutcome.Executing();
        }

        private async Task<ExecutionOutcome> ContinueAfterCollectingArtifact(CollectOfflineDropAsArtifactExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // The log is cast to ILog so it can write at Info level, and the cast throws if
            // StepTaskLog does not also implement ILog.
            var stepTaskLog = (ILog)props.StepTaskLog;
            stepTaskLog.Info($"Created artifact {ArtifactName}");
            stepTaskLog.Verbose("Deleting offline-drop staging directory: " + StagingDirectory);

            // The delete outcome is returned as is. If deletion is still executing, its succeeded
            // or failed event arrives later in Handle and ends the execution.
            return await props.CollectOfflineDropAsArtifactExecutor.DeleteOfflineDropStagingDirectory(
                props.ProcessExecutionId,
                props.StepExecutionId,
                DeploymentTargetId,
                StagingDirectory,
                executionCancellation.OperationCancellationToken);
        }
    }
}
