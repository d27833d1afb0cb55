/*
 * Package identity subtype whose DeepClone hands back the same instance, so the clone and the
 * original are one object.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public record ContainerPackageIdentity(string Id, IVersion Version, string FeedId) : PackageIdentity(Id, Version, FeedId), IDeepCloneable<ContainerPackageIdentity>
    {
        public override ContainerPackageIdentity DeepClone() => this;
    }
}
