/*
 * Declares looking up the stored Tentacle package for a version string.
 */
namespace CalvaDor.Tasks.Upgrades
{
    using Shared.Packages;

    public interface ITentaclePackageLocator
    {
        StoredPackage GetTentaclePackage(string version);
    }
}
