/*
 * Releases the workers recorded in an acquired artifact map. WithWorkerLeasesOverride returns a
 * releaser that uses other lease storage.
 */
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Workers;

public interface IWorkerReleaser
{
    public Task Release(ITaskLog taskLog, AcquiredArtifactMap acquiredArtifacts, CancellationToken cancellationToken);

    IWorkerReleaser WithWorkerLeasesOverride(IWorkerLeases workerLeasesOverride);
}
