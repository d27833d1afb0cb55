using System.Threading;
using System.Threading.Tasks;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Git;

/// <summary>
/// Both methods need the entity id because it decides which repository and credentials are used; an
/// unresolvable ref throws GitRefResolutionException, never null.
/// </summary>
public interface IGitRefResolver
{
    /// <summary>
    /// Attempts to retrieve a named ref (reference) for the given <see cref="GitUnknownRef"/>, attempting to determining if it is a branch or tag.<br/>
    /// Will throw an exception if the Git Ref is unable to be resolved.
    /// </summary>
    /// <param name="entityId">Identifies the entity for which this request is being executed. Used for determining how to contact the Git repository (i.e. what credentials to use)</param>
    /// <param name="gitRef">The Git Ref (anything from short refs to raw shas of form 'refs/heads/my-branch' or 'v1.0.0') to resolve</param>
    /// <param name="cancellationToken">A token to cancel the operation externally.</param>
    /// <exception cref="GitRefResolutionException">Thrown when the Git Ref is not able to be determined from the remote repository (i.e. the requested Git Ref did not exist or could not be determined).</exception>
    Task<GitRef> Resolve(IIdTinyType entityId, GitUnknownRef gitRef, CancellationToken cancellationToken);

    /// <summary>
    /// Attempts to retrieve a named ref (reference) for the given <see cref="GitUnknownRef"/>, attempting to determining if it is a branch or tag.<br/>
    /// Will throw an exception if the Git Ref is unable to be resolved.
    /// </summary>
    /// <param name="entityId">Identifies the entity for which this request is being executed. Used for determining how to contact the Git repository (i.e. what credentials to use)</param>
    /// <param name="gitRef">The Git Ref (anything from short refs to raw shas of form 'refs/heads/my-branch' or 'v1.0.0') to resolve</param>
    /// <param name="cancellationToken">A token to cancel the operation externally.</param>
    /// <returns>The resolved repository reference, or throws if it cannot be resolved.</returns>
    /// <exception cref="GitRefResolutionException">Thrown when the Git Ref is not able to be determined from the remote repository (i.e. the requested Git Ref did not exist or could not be determined).</exception>
    Task<GitRepositoryReference> ResolveFullyQualified(IIdTinyType entityId, GitUnknownRef gitRef, CancellationToken cancellationToken);
}
