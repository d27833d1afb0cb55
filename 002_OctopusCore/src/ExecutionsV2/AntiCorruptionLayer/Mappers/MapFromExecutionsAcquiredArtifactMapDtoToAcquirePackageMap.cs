/*
 * Binds the generic acquired-artifact mapping to the package DTO and model types, adding nothing
 * to the inherited behaviour.
 */
using Octopus.Core.Mapping;
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromExecutionsAcquiredArtifactMapDtoToAcquirePackageMap : MapFromExecutionsAcquireArtifactMapToAcquireArtifactMap<AcquiredPackageMapDto, AcquiredPackageMap>
{
}
