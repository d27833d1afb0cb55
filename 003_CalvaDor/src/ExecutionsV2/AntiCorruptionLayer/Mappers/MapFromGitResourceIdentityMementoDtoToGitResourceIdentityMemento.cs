/*
 * Rebuilds the package downloader's Memento from a list of memento item DTOs. Each item becomes
 * one dictionary entry: its key is the mapped git resource identity and its value is the mapped
 * StoredPackage. The finished dictionary is handed to Memento.CreateFrom.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Packages;
using static Octopus.Core.Packages.DeploymentPackageDownloader;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGitResourceIdentityMementoDtoToGitResourceIdentityMemento
{
    public static Memento<GitResourceIdentity, StoredPackage> Map(List<GitResourceMementoItemDto> dtoList)
    {
        // ToDictionary throws ArgumentException when two items map to identities that compare
        // equal. It throws ArgumentNullException when an item's identity DTO is null, because that
        // key then maps to null.
        return Memento<GitResourceIdentity, StoredPackage>.CreateFrom(
            dtoList.ToDictionary(
                keySelector:
                item => MapFromGitResourceIdentityDtoToGitResourceIdentity.Map(item.GitResourceIdentity),
                elementSelector:
                item => Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromStoredPackageDtoToStoredPackage.Map(item.StoredPackage)));
    }
}
