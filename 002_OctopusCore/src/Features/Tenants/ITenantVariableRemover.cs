using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants;

/// <summary>
/// Removal is keyed by tenant, by modified project or by deleted project; choose the member that
/// matches the change that was made.
/// </summary>
public interface ITenantVariableRemover
{
    /// <summary>
    /// Remove tenant variables for the given tenant. A non-null <paramref name="newProjectEnvironments"/> should be provided
    /// in cases where the connected project/environments are applicable. For example, if you are modifying a tenant and adding a tenant
    /// variable then the connected environments are not applicable as you're adding a tenant variable template, and you do not want to
    /// remove it.
    /// </summary>
    /// <param name="tenant">The tenant to remove variables for</param>
    /// <param name="newProjectEnvironments">Optional project environments to exclude from removal. Specify null if tenant variables should be removed for all connected project/environments</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task RemoveTenantVariablesForTenant(Tenant tenant, IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>? newProjectEnvironments, CancellationToken cancellationToken);
    
    /// <summary>
    /// Removes variables when modifying a project and deleting
    /// a step template or library variable set ID that is
    /// referenced by an existing tenant variable.
    /// </summary>
    /// <param name="projectId">The project that was modified</param>
    Task RemoveTenantVariablesForModifiedProject(
        ProjectId projectId, 
        List<string> templateIdsBeforeModify,
        List<string> templateIdsAfterModify, 
        List<string> libraryVariableSetIdsBeforeModify,
        List<string> libraryVariableSetIdsAfterModify,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removes library-owned tenant variables for the given project after it has been deleted.
    /// </summary>
    Task RemoveLibraryOwnedTenantVariablesForDeletedProject(ProjectId projectId, CancellationToken cancellationToken);
}
