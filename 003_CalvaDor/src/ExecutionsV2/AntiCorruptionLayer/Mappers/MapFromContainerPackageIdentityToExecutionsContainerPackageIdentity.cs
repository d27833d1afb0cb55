/*
 * Copies a ContainerPackageIdentity's Id, Version and FeedId into an
 * ExecutionsContainerPackageIdentity, unchanged.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromContainerPackageIdentityToExecutionsContainerPackageIdentity
{
    public static ExecutionsContainerPackageIdentity Map(ContainerPackageIdentity containerPackageIdentity)
    {
        return new ExecutionsContainerPackageIdentity(containerPackageIdentity.Id, containerPackageIdentity.Version, containerPackageIdentity.FeedId);
    }
}
