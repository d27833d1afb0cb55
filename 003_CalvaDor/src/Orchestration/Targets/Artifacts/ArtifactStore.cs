/*
 * Persists artifact content and records. Content is first written to the attachment file for the
 * artifact's content key, either streamed from a Halibut DataStream or copied from a local file.
 * Only then is the artifact document added, in its own unit of work, so if the file step throws no
 * document is added.
 */
using Halibut;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Persistence;
using Octopus.Shared.Util;


namespace CalvaDor.Orchestration.Targets.Artifacts
{
    public class ArtifactStore(
        IAttachmentStore attachmentStore,
        IOctopusFileSystem fileSystem,
        IUnitOfWorkExecutor unitOfWorkExecutor) : Octopus.Core.Orchestration.Artifacts.IArtifactStore
    {
        public async Task Save(Artifact artifact, DataStream dataStream, CancellationToken cancellationToken)
        {
            await SaveInternal(artifact, async (file, ct) => await dataStream.Receiver().SaveToAsync(file, ct), cancellationToken);
        }

        public async Task Save(Artifact artifact, string localFilePath, CancellationToken cancellationToken)
        {
            await SaveInternal(artifact, async (file, _) =>
                {
                    // Present only so the lambda fits the async delegate; the copy itself runs
                    // synchronously and ignores the token.
                    await Task.CompletedTask;
                    fileSystem.CopyFile(localFilePath, file);
                },
                cancellationToken);
        }

        /// <summary>
        /// Public, so a record can also be added without writing content through this class.
        /// </summary>
        public async Task SaveArtifact(Artifact artifact, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor
                .Execute<IDocumentStore<Artifact, string>>(
                    async (artifactDocumentStore, ct) =>
                    {
                        await artifactDocumentStore.Add(artifact, ct);
                    },
                    cancellationToken,
                    "SaveArtifact");
        }

        private async Task SaveInternal(Artifact artifact, Func<string, CancellationToken, Task> actOnFilePath,
            CancellationToken cancellationToken)
        {
            await attachmentStore.ActOnFileDirectly(
                artifact.ContentAttachmentKey.Value,
                actOnFilePath,
                cancellationToken);

            // Comes after the content write, so a document added on this path follows a completed
            // write.
            await SaveArtifact(artifact, cancellationToken);
        }
    }
}
