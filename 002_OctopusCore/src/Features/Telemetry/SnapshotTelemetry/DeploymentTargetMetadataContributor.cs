/*
 * Reports each deployment target metadata inspection that has not yet been processed, across all
 * space partitions, as "targetMetadata" snapshot telemetry. Each inspection is marked processed
 * with one shared local timestamp and saved, so a later call does not report it again.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry;
using Octopus.Core.Model.Machines.DeploymentTargets.Licensing;
using Octopus.Core.Persistence;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

public class DeploymentTargetMetadataContributor : ISnapshotTelemetryContributor
{
    private readonly IDocumentStore<DeploymentTargetMetadataInspection, DeploymentTargetMetadataInspectionId> documentStore;
    private readonly IClock clock;

    public DeploymentTargetMetadataContributor(IDocumentStore<DeploymentTargetMetadataInspection, DeploymentTargetMetadataInspectionId> documentStore, IClock clock)
    {
        // Widening the store to all space partitions lets Contribute find unprocessed inspections
        // in every space.
        this.documentStore = documentStore.ForAllSpacePartitions();
        this.clock = clock;
    }

    public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
    {
        // ToList fixes the set before the loop updates anything, so marking items processed cannot
        // change what gets returned.
        var metadatas = documentStore.Query().Where(metadata => metadata.ProcessedAt == null).ToList();
        var finalizationTimestamp = clock.GetLocalTime();
        foreach (var d in metadatas)
        {
            d.Processed(finalizationTimestamp);
            await documentStore.Update(d, cancellationToken);
        }

        return metadatas.Select(m => new SnapshotTelemetryInstance("targetMetadata", m.DeploymentTargetMetadata.GetSanitizedMetadata(), finalizationTimestamp.ToUnixTimeMilliseconds())).ToArray();
    }
}
