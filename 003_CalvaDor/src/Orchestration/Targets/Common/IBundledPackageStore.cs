/*
 * Serves bundled packages such as Calamari and deployment tools. It resolves their versions, lists
 * the versions to keep, opens package streams in a chosen CompressionType, and locates the
 * Calamari path and a package extractor. The version lookups for Calamari and tool packages return
 * a Maybe, so an absent version is a possible outcome. The lookup by bundled package details
 * returns a plain string.
 */
using System.IO;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using Octopus.Core.Packages.Extraction;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface IBundledPackageStore
    {
        bool UsesCustomPackageDirectory { get; }
        string GetVersion(BundledPackageDetails package);
        Maybe<string> GetVersion(CalamariPackage package);
        Maybe<string> GetVersion(DeploymentToolPackage package);
        string[] GetVersionsToKeep(BundledPackageDetails package, int take = 2);
        Stream OpenPackageStream(BundledPackageDetails package, CompressionType compressionType = CompressionType.Zip);
        Stream OpenPackageStream(string packageId, CompressionType compressionType = CompressionType.Zip);

        IPackageExtractor GetPackageExtractor();
        string GetCalamariPath(BundledPackageDetails packageDetails);
    }
}
