/*
 * Copies a core package identity's Id, Version and FeedId into the worker-leasing
 * `ExecutionsPackageIdentity`. A null argument throws `NullReferenceException`.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageIdentityToExecutionsPackageIdentity
{
    public static ExecutionsPackageIdentity Map(PackageIdentity packageIdentity)
    {
        return new ExecutionsPackageIdentity(packageIdentity.Id, packageIdentity.Version, packageIdentity.FeedId);
    }
}
