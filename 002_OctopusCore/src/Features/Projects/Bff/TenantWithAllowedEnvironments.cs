/*
 * Pairs a tenant with the project environments it is connected to that are also allowed, before
 * any request filter.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

internal class TenantWithAllowedEnvironments(Tenant tenant, EnvironmentName[] environments)
{
    public Tenant Tenant { get; } = tenant;
    public EnvironmentName[] Environments { get; } = environments;
}
