/*
 * Builds the package downloader's Memento from a list of memento items. Each item's git resource
 * identity is used as the key without change, and its executions StoredPackage is converted back
 * to the core StoredPackage.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using static Octopus.Core.Packages.DeploymentPackageDownloader;
using StoredPackage = Octopus.Core.Packages.StoredPackage;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGitResourceMementoItemListToDeploymentPackageDownloaderMemento
{
    public static Memento<GitResourceIdentity, StoredPackage> Map(List<GitResourceMementoItem> gitResourceList)
    {
        // Duplicate identities in the list make ToDictionary throw, so each identity must appear
        // at most once.
        return Memento<GitResourceIdentity, StoredPackage>.CreateFrom(gitResourceList
            .ToDictionary(
                k => k.GitResourceIdentity,
                v => MapFromExecutionsStoredPackageToStoredPackage.Map(v.StoredPackage)));
    }
}
