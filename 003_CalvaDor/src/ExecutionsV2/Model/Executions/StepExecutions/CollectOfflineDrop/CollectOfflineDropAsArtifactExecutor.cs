/*
 * Two interchangeable ways to collect an offline drop's staging directory as an artifact and to
 * delete that directory afterwards. The event-based executor does no work itself. It returns an
 * Executing outcome that carries a side-effect message describing the work, so the step keeps
 * waiting until that work is reported back. The service-based executor does the work inline. It
 * zips the staging directory into a content attachment, saves the artifact record, and deletes
 * directories with retries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Integrations.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Core.ExecutionsV2.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;

public class EventBasedCollectOfflineDropAsArtifactExecutor : ICollectOfflineDropAsArtifactExecutor
{
    public async Task<ExecutionOutcome> CollectArtifact(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, MachineId deploymentTargetId, ServerTaskId serverTaskId, ContentAttachmentKey contentAttachmentKey, string stagingDirectory, string artifactName,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // This lets the method stay async with no real asynchronous work, so it completes
        // synchronously.
        await Task.CompletedTask;
        var offlineDropCollectArtifactSideEffect = new OfflineDropCollectArtifactSideEffect(processExecutionId,
            stepExecutionId,
            deploymentTargetId,
            serverTaskId,
            contentAttachmentKey,
            stagingDirectory,
            artifactName,
            taskLog.CorrelationId.ToCorrelationId());
        // Executing keeps the caller waiting rather than completing. The message carries the task
        // log's correlation ID so whoever handles it can log into the same block.
        return ExecutionOutcome.Executing().WithMessages(offlineDropCollectArtifactSideEffect);
    }

    public async Task<ExecutionOutcome> DeleteOfflineDropStagingDirectory(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, MachineId deploymentTargetId, string stagingDirectory, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var effect = new OfflineDropDeleteStagingDirectorySideEffect(processExecutionId,
            stepExecutionId,
            deploymentTargetId,
            stagingDirectory);

        return ExecutionOutcome.Executing().WithMessages(effect);
    }
}

public class ServiceBasedCollectOfflineDropAsArtifactExecutor(OfflineDropArtifactAttachmentStore offlineDropArtifactAttachmentStore,
    OfflineDropArtifactStore offlineDropArtifactStore,
    IOctopusFileSystem fileSystem) : ICollectOfflineDropAsArtifactExecutor
{
    readonly OfflineDropArtifactAttachmentStore offlineDropArtifactAttachmentStore = offlineDropArtifactAttachmentStore;
    readonly OfflineDropArtifactStore offlineDropArtifactStore = offlineDropArtifactStore;
    readonly IOctopusFileSystem fileSystem = fileSystem;

    public async Task<ExecutionOutcome> CollectArtifact(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, MachineId deploymentTargetId, ServerTaskId serverTaskId, ContentAttachmentKey contentAttachmentKey, string stagingDirectory, string artifactName,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async (token) =>
        {
            // The zip must be created under the attachment key before SaveArtifact records an
            // artifact that refers to that key.
            await offlineDropArtifactAttachmentStore.CreateZipArchive(contentAttachmentKey, stagingDirectory, token);
            await offlineDropArtifactStore.SaveArtifact(serverTaskId, artifactName, taskLog.CorrelationId.ToCorrelationId(), contentAttachmentKey, token);
        }, cancellationToken);
    }

    public async Task<ExecutionOutcome> DeleteOfflineDropStagingDirectory(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, MachineId deploymentTargetId, string stagingDirectory, CancellationToken cancellationToken)
    {
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async (token) =>
        {
            // Deletion is attempted up to three times before it counts as a failure.
            await fileSystem.DeleteDirectoryAsync(stagingDirectory, token, DeletionOptions.TryThreeTimes);
        }, cancellationToken);
    }
}
