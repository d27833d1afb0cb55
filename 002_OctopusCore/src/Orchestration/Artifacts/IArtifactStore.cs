/*
 * Persists artifacts asynchronously, with content taken either from a Halibut DataStream or from a
 * file at a local path, or given only the Artifact itself.
 */
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Orchestration.Artifacts;

public interface IArtifactStore
{
    Task Save(Artifact artifact, DataStream dataStream, System.Threading.CancellationToken cancellationToken);
    Task Save(Artifact artifact, string localFilePath, System.Threading.CancellationToken cancellationToken);
    Task SaveArtifact(Artifact artifact, System.Threading.CancellationToken cancellationToken);
}
