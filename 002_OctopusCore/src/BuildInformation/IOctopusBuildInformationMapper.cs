/*
 * Converts stored build information into its mapped resource form, with a flag that decides
 * whether work items are included.
 */
using Octopus.Core.Model.Packages;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.BuildInformation;

public interface IOctopusBuildInformationMapper
{
    OctopusPackageVersionBuildInformationMappedResource Map(BuildInformationPersistenceModel buildInformation,
        bool includeWorkItems);
}
