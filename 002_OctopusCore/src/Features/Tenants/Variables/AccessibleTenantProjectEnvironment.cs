/*
 * Pairs a tenant with a map from each project to that tenant's deployment environments. Both
 * properties are init-only, so they are fixed once the object is built.
 */
using System.Collections.Generic;
using Octopus.Core.Features.Releases;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Variables;

public class AccessibleTenantProjectEnvironment
{
    public Tenant Tenant { get; init; }

    public IDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; init; }
}
