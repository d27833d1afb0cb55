using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Git;

/// <summary>
/// Settings load for every version-controlled project, so cost grows with their count.
/// </summary>
public interface IGitProjectData
{
    /// <summary>
    /// Retrieves a list of projects using the given credential.
    /// </summary>
    /// <param name="withAllPermissions">If true, method will use IVariableService.AsUserWithAllPermissions to bypass project access scoping.</param>
    Task<IReadOnlyList<Project>> ProjectsUsingSharedCredential(GitCredentialId id, bool withAllPermissions, CancellationToken cancellationToken);

    /// <summary>
    /// Gets persistence settings for all version-controlled projects in the database
    /// </summary>
    Task<IReadOnlyList<GitPersistenceSettings>> PersistenceSettingsForAllVersionControlledProjects(CancellationToken cancellationToken);
}
