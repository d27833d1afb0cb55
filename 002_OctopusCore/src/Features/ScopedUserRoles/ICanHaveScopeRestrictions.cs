/*
 * Exposes the projects, environments, tenants and project groups that an item is restricted to,
 * each as a collection of typed ids.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ScopedUserRoles;

public interface ICanHaveScopeRestrictions
{
    ReferenceCollection<ProjectId> ProjectIds { get; }
    ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; }
    ReferenceCollection<TenantId> TenantIds { get; }
    ReferenceCollection<ProjectGroupId> ProjectGroupIds { get; }
}
