/*
 * Resolves a git reference for a version-controlled project and falls back to the project's
 * default branch when the reference is not found.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.EphemeralEnvironments;

public static class GitRefResolverExtensionMethods
{
    public static async Task<GitRef> TryResolveOrDefaultBranch(this IGitRefResolver gitRefResolver, string gitRef, Project project, CancellationToken cancellationToken)
    {
        // A project not stored in git has no branches to fall back on, so it fails outright.
        if (project.PersistenceSettings is not GitPersistenceSettings persistenceSettings)
        {
            throw new DomainException($"Project {project.Name} is not version controlled. Cannot resolve git ref {gitRef}");
        }

        try
        {
            return await gitRefResolver.Resolve(project.Id.ToProjectId(), gitRef.ToGitUnknownRef(), cancellationToken);
        }
        catch (EntityNotFoundException)
        {
            // Only a not-found result falls back. Any other exception from the resolver
            // propagates.
            return persistenceSettings.DefaultBranch;
        }
    }
}
