using System.Web;
using Halibut;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Git;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Git;

public class GitRefResolver : IGitRefResolver
{
    private readonly IGitRepositoryFactory gitRepository;

    public GitRefResolver(IGitRepositoryFactory gitRepository)
    {
        this.gitRepository = gitRepository;
    }

    /// <summary>
    /// Only the Reference part of the fully qualified result is returned. An unknown name throws
    /// rather than returning null.
    /// </summary>
    public async Task<GitRef> Resolve(IIdTinyType entityId, GitUnknownRef gitRef, CancellationToken cancellationToken)
    {
        var fullRef = await ResolveFullyQualified(entityId, gitRef, cancellationToken);
        return fullRef.Reference;
    }

    /// <summary>
    /// When calling a git proxy, we encode the ref we send over. proxy will then return a %2F rather than a / as it's doing it's encoding. So we need to clean that up.
    /// </summary>
    public static string DecodeValue(string value) => value.Replace("%2F", "/", StringComparison.InvariantCultureIgnoreCase);

    public async Task<GitRepositoryReference> ResolveFullyQualified(IIdTinyType entityId, GitUnknownRef gitRef, CancellationToken cancellationToken)
    {
        // Decoding happens before both lookup and the error message, so "feature%2fx" is looked up
        // and reported as "feature/x". Other escapes such as %20 stay encoded.
        var gitRefDecoded = DecodeValue(gitRef.Value);

        // The entity's repository is fetched or created before the name can be resolved.
        var actualRef = await (await gitRepository.GetOrCreate(entityId, cancellationToken))
            .ResolveGitRefOrNull(gitRefDecoded, cancellationToken);

        // The entity type on the exception is the runtime type of the incoming ref, not of the
        // entity.
        if (actualRef == null)
            throw new EntityNotFoundException($"No git resource with the name '{gitRefDecoded}' exists in the repository.")
                .WithEntityType(gitRef.GetType());

        return actualRef;
    }
}
