/*
 * Holds one tenant after the request's tenant, tag and environment filters, with only the
 * environments that survived, plus its logo link and disabled flag.
 */
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

internal class FilteredTenant(
    TenantId id,
    string name,
    EnvironmentName[] filteredEnvironments,
    string logoLink,
    bool isDisabled)
{
    public TenantId Id { get; } = id;
    public string Name { get; } = name;
    public EnvironmentName[] FilteredEnvironments { get; } = filteredEnvironments;
    public string LogoLink { get; } = logoLink;
    public bool IsDisabled { get; } = isDisabled;
}
