/*
 * Builds the downloader memento from planning memento items. Each item's `PackageIdentity` is used
 * directly as the key, and only the stored package is converted.
 */
using System.Linq;
using Octopus.Core.Packages;
using static Octopus.Core.Packages.DeploymentPackageDownloader;
using CalvaDor.ExecutionsV2.Model.Planning;
using StoredPackage = Octopus.Core.Packages.StoredPackage;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageMementoItemListToDeploymentPackageDownloaderMemento
{
    public static Memento<PackageIdentity, StoredPackage> Map(List<PackageMementoItem> packageList)
    {
        // Duplicate identities make `ToDictionary` throw `ArgumentException`, and a null identity
        // throws `ArgumentNullException`.
        return Memento<PackageIdentity, StoredPackage>.CreateFrom(packageList.ToDictionary(
                k => k.PackageIdentity,
                v => MapFromExecutionsStoredPackageToStoredPackage.Map(v.StoredPackage)
            ));
    }
}
