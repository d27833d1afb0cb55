/*
 * Records an offline-drop artifact for a server task within one unit of work. The artifact factory
 * builds an entry from the task id, the name, the raw correlation value and the content key, and
 * the artifact store then saves that entry.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration.Artifacts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.TinyTypes;

namespace Octopus.Core.ExecutionsV2.OfflineDrop
{
    public class OfflineDropArtifactStore
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public OfflineDropArtifactStore(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task SaveArtifact(ServerTaskId serverTaskId, string artifactName, CorrelationId correlationId, ContentAttachmentKey contentAttachmentKey, CancellationToken cancellationToken)
        {
            // The executor supplies both services for this unit of work, and the token it passes
            // in is forwarded to both calls.
            await unitOfWorkExecutor.Execute<IArtifactFactory, IArtifactStore>(async (artifactFactory, artifactStore, ct) =>
            {
                var entry = await artifactFactory.Create(serverTaskId, artifactName, correlationId.Value, contentAttachmentKey, ct);
                await artifactStore.SaveArtifact(entry, ct);
            }, cancellationToken);
        }
    }
}
