/*
 * Builds a core ContainerPackageIdentity from the execution-side one by copying its id, version
 * and feed id in that constructor order.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExecutionsContainerPackageIdentityToContainerPackageIdentity
{
    public static ContainerPackageIdentity Map(ExecutionsContainerPackageIdentity executionsContainerPackageIdentity)
    {
        return new ContainerPackageIdentity(executionsContainerPackageIdentity.Id,
            executionsContainerPackageIdentity.Version,
            executionsContainerPackageIdentity.FeedId);
    }
}
