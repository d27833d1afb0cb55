/*
 * Turns a dictionary of git resource identities and their stored packages into a list of memento
 * item DTOs, one item per entry. Each key goes through the identity DTO mapper, and each value is
 * first mapped to the executions stored package and then to its DTO. An empty dictionary gives an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGitResourceIdentityDictionaryToGitResourceMementoDto
{
    public static List<GitResourceMementoItemDto> Map(
        Dictionary<GitResourceIdentity, StoredPackage> gitResourceDictionary) =>
        gitResourceDictionary
            .Select(kvp => new GitResourceMementoItemDto(
                MapFromGitResourceIdentityToGitResourceIdentityDto.Map(kvp.Key),
                MapFromExecutionsStoredPackageToStoredPackageDto.Map(MapFromStoredPackageToExecutionsStoredPackage.Map(kvp.Value))))
            .ToList();
}
