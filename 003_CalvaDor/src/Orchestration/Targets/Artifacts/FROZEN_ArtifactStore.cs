/*
 * Saves a named artifact for the task in the task context, building the Artifact itself instead of
 * receiving one. The server task document is loaded at most once per instance, blocking
 * synchronously on first use, and is reused for every save. Each save runs in a single unit of
 * work that allocates an id, adds the artifact record and then writes the content to the
 * attachment file. The record is therefore added before its content exists.
 */
using System;
using System.Threading;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Artifacts
{

    public class FROZEN_ArtifactStore
    {
        readonly IAttachmentStore attachmentStore;
        readonly IOctopusFileSystem fileSystem;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// Lazy with default thread safety, so concurrent first saves share one load; a load that
        /// throws is cached and rethrown on every later read.
        /// </summary>
        private Lazy<ServerTask> task;

        public FROZEN_ArtifactStore(ITaskContext taskContext, IAttachmentStore attachmentStore, IOctopusFileSystem fileSystem, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.attachmentStore = attachmentStore;
            this.fileSystem = fileSystem;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            // Loads with CancellationToken.None, so cancelling a save cannot abort the task lookup
            // once it has started.
            task = new Lazy<ServerTask>(() => unitOfWorkExecutor
                .Execute(async (IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken cancellationToken) => await serverTaskDocumentStore.GetAsync(taskContext.TaskId, cancellationToken), CancellationToken.None, "ArtifactStore") // Want strict sync 
                .AsSync());
        }

        public async Task Save(string name, DataStream dataStream, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // The task log's correlation id becomes the artifact's log correlation id.
            await SaveInternal(name, taskLog.CorrelationId, async (file, ct) => await dataStream.Receiver().SaveToAsync(file, ct), cancellationToken);
        }

        public async Task Save(string name, string localFilePath, string logCorrelationId, CancellationToken cancellationToken)
        {
            await SaveInternal(name, logCorrelationId, async (file, _) =>
                {
                    await Task.CompletedTask;
                    fileSystem.CopyFile(localFilePath, file);
                },
                cancellationToken);
        }

        private async Task SaveInternal(string name, string logCorrelationId, Func<string, CancellationToken, Task> actOnFilePath,
            CancellationToken cancellationToken)
        {
            var serverTask = this.task.Value;
            await unitOfWorkExecutor
                .Execute<IDocumentStore<Artifact, string>>(
                    async (artifactDocumentStore, ct) =>
                    {
                        // The id is allocated with the outer token, while the add and the file
                        // write use the unit of work's token.
                        var id = await artifactDocumentStore.AllocateId(cancellationToken);
                        var artifact = Artifact.CreateWithDefaultContentAttachmentKey(id, serverTask, name, logCorrelationId);
                        await artifactDocumentStore.Add(artifact, ct);

                        // Runs inside the same unit of work after Add, so a failed write throws
                        // out of the unit of work after the record has been added.
                        await attachmentStore.ActOnFileDirectly(
                            artifact.ContentAttachmentKey.Value,
                            actOnFilePath,
                            ct);
                    },
                    cancellationToken,
                    "SaveInternal");
        }
    }
}
