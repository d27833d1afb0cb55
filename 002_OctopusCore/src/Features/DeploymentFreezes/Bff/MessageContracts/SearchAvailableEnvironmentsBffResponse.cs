/*
 * Message contract carrying the tenant, project and environment details found by that search; the
 * constructor argument seeds TenantProjectEnvironments, which stays settable and optional.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;

[Experimental]
[MessageContract]
public class SearchAvailableEnvironmentsBffResponse(
    TenantProjectEnvironmentDetail[] connectedEnvironment)
{
    [Optional]
    public TenantProjectEnvironmentDetail[] TenantProjectEnvironments { get; set; } = connectedEnvironment;
}
