/*
 * Creates a package source, with a flag that forces package download.
 */
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public interface IPackageSourceFactory
    {
        IPackageSource CreatePackageSource(bool forcePackageDownload);
    }
}
