/*
 * Converts an executions package identity into the core PackageIdentity from its package id,
 * version and feed id, in that constructor order.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPackageIdentityToPackageIdentity
    {
        public static PackageIdentity Map(ExecutionsPackageIdentity executionsPackageIdentity)
        {
            return new PackageIdentity(executionsPackageIdentity.Id, executionsPackageIdentity.Version, executionsPackageIdentity.FeedId);
        }
    }
}
