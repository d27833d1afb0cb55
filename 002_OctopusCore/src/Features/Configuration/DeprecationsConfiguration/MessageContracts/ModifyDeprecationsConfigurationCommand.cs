/*
 * Partial update of the deprecation settings. Every flag is optional: a null flag leaves that
 * setting as stored, while true or false replaces it, as applied by
 * ModifyDeprecationsConfigurationCommandHandler.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;

[MessageContract]
public class ModifyDeprecationsConfigurationCommand : ICommand<ModifyDeprecationsConfigurationCommand, ModifyDeprecationsConfigurationResponse>, ISystemScoped
{
    [Optional]
    public bool? DeploymentCountByWeekEndpointLegacyMode { get; set; }
    [Optional]
    public bool? UserOnboardingLegacyMode { get; set; }
    [Optional]
    public bool? CreateBranchLegacyMode { get; set; }
    [Optional]
    public bool? AzureCloudServiceLegacyMode { get; set; }
    [Optional]
    public bool? GetAllRunbooksByProjectV1EndpointLegacyMode { get; set; }
    [Optional]
    public bool? ScriptCSLegacyMode { get; set; }
}
