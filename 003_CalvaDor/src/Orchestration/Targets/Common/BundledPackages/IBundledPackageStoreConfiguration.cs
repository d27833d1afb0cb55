/*
 * Describes where bundled packages are kept: a package directory and a custom package directory. A
 * writable variant can set the custom directory.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public interface IBundledPackageStoreConfiguration
    {
        string PackageDirectory { get; }
        string CustomPackageDirectory { get; }
    }

    /// <summary>
    /// IsConfigured reports whether a custom directory is in use.
    /// </summary>
    public interface ICustomDirectoryBundledPackage
    {
        bool IsConfigured { get; }
    }

    public interface IWritableBundledPackageStoreConfiguration : IBundledPackageStoreConfiguration
    {
        /// <summary>
        /// Returns a bool that reports the outcome to the caller.
        /// </summary>
        bool SetCustomPackageDirectory(string directory);
    }
}
