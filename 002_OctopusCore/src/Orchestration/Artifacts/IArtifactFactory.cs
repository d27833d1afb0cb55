/*
 * Creates Artifact records for a server task asynchronously, from an artifact name and a log
 * correlation id.
 */
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Orchestration.Artifacts;

public interface IArtifactFactory
{
    Task<Artifact> Create(ServerTaskId serverTaskId, string artifactName, string logCorrelationId, System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// This overload also takes a ContentAttachmentKey, passed in addition to the task, name and
    /// correlation id of the first overload.
    /// </summary>
    Task<Artifact> Create(ServerTaskId serverTaskId, string artifactName, string logCorrelationId, ContentAttachmentKey contentAttachmentKey, System.Threading.CancellationToken cancellationToken);
}
