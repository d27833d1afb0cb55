/*
 * Builds Artifact models for a server task, each with a freshly allocated document id. One
 * overload uses a default content attachment key and the other a supplied external key. The server
 * task is read through a unit of work and kept in a single cached slot, so repeated calls for the
 * same task skip the store. A call for a different task replaces the slot.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;


namespace CalvaDor.Orchestration.Targets.Artifacts;

public class ArtifactFactory(IUnitOfWorkExecutor unitOfWorkExecutor) : IArtifactFactory
{
    /// <summary>
    /// Serializes reads and replacements of the cached task, so a caller waiting on the same id
    /// sees the result of the lookup already in progress instead of repeating it.
    /// </summary>
    private readonly SemaphoreSlim cachedServerTaskLock = new(1,1);
    private ServerTask? cachedServerTask;
    public async Task<Artifact> Create(ServerTaskId serverTaskId, string artifactName, string logCorrelationId, CancellationToken cancellationToken)
    {
        var serverTask = await GetServerTask(serverTaskId, cancellationToken);

        return Artifact.CreateWithDefaultContentAttachmentKey(
            (await AllocateArtifactId(cancellationToken)).Value,
            serverTask,
            artifactName,
            logCorrelationId
        );
    }

    public async Task<Artifact> Create(ServerTaskId serverTaskId, string artifactName, string logCorrelationId, ContentAttachmentKey contentAttachmentKey, CancellationToken cancellationToken)
    {
        var serverTask = await GetServerTask(serverTaskId, cancellationToken);

        return Artifact.CreateWithExternalContentAttachmentKey(
            (await AllocateArtifactId(cancellationToken)).Value,
            serverTask,
            artifactName,
            logCorrelationId,
            contentAttachmentKey
        );
    }

    /// <summary>
    /// Runs in its own unit of work, apart from the task lookup; the store's string id is converted
    /// to an ArtifactId and then unwrapped by the callers.
    /// </summary>
    private async Task<ArtifactId> AllocateArtifactId(CancellationToken cancellationToken)
    {
        return (await unitOfWorkExecutor
            .Execute<IDocumentStore<Artifact, string>, string>(
                async (artifactDocumentStore, ct) => await artifactDocumentStore.AllocateId(ct), cancellationToken,
                "AllocateArtifactId"))
            .ToArtifactId();
    }

    private async Task<ServerTask> GetServerTask(ServerTaskId serverTaskId, CancellationToken cancellationToken)
    {
        await cachedServerTaskLock.WaitAsync(cancellationToken);
        try
        {
            // On an empty cache the null-conditional comparison is false, so the first call always
            // reaches the store.
            if (cachedServerTask?.Id == serverTaskId.Value)
            {
                return cachedServerTask;
            }
            cachedServerTask = await unitOfWorkExecutor.Execute(async (IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken ct) => await serverTaskDocumentStore.GetAsync(serverTaskId.Value, ct), cancellationToken, "ArtifactStore");
            return cachedServerTask;
        }
        finally
        {
            // Released in finally so a failed or cancelled lookup does not leave later callers
            // blocked on the semaphore.
            cachedServerTaskLock.Release();
        }
    }
}
