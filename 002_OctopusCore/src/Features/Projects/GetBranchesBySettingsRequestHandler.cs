/*
 * Lists the branches of a remote Git repository described only by URL and credentials, with no
 * stored project. The request settings become Git persistence settings, their credentials are
 * turned into a read credential for the URL, and the remote's references are listed and reduced to
 * local branches. The branches are then paged into resources with empty links.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Git.Authentication;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Git;
using Octopus.Git.Credentials;

namespace Octopus.Core.Features.Projects;

public class GetBranchesBySettingsRequestHandler : IHandleRequest<GetBranchesBySettingsRequest, GetBranchesBySettingsResponse>
{
    readonly IGitRepositoryCredentialConverter repositoryCredentialConverter;

    public GetBranchesBySettingsRequestHandler(
        IGitRepositoryCredentialConverter repositoryCredentialConverter)
    {
        this.repositoryCredentialConverter = repositoryCredentialConverter;
    }

    public async Task<GetBranchesBySettingsResponse> Handle(GetBranchesBySettingsRequest request,
        CancellationToken cancellationToken)
    {
        // Settings come straight from the request, so nothing is read from a project store.
        var gitPersistenceSettings = request.Settings.ToGitPersistenceSettings();
        var branches = await GetBranches(gitPersistenceSettings, cancellationToken);

        return new GetBranchesBySettingsResponse(ToPaginatedCollection(branches, request));
    }

    /// <summary>
    /// Public and takes plain persistence settings, so it can list branches for any URL and
    /// credentials.
    /// </summary>
    public async Task<GitBranch[]> GetBranches(
        GitPersistenceSettings settings,
        CancellationToken cancellationToken)
    {
        // The read credential is obtained for the repository URL; new Uri throws
        // UriFormatException if the URL is malformed.
        var libGit2SharpCredentialsHandler = await repositoryCredentialConverter
            .Convert(settings.Credentials)
            .GetReadCredential(new Uri(settings.Url), cancellationToken);

        // LibGit2Sharp lists the remote's references without cloning; only refs that are local
        // branches, under refs/heads, are kept and turned into branches.
        return LibGit2Sharp.Repository.ListRemoteReferences(settings.Url, libGit2SharpCredentialsHandler.ToLibGit2SharpCredentialHandler()).ToArray()
            .Where(r => r.IsLocalBranch)
            .Select(b => b.CanonicalName.ToGitBranch()).ToArray();
    }

    ResourceCollection<GitBranchResource> ToPaginatedCollection(GitBranch[] branches, IOptionalPaginationRequest paginationRequest)
    {
        var total = branches.Length;
        var (skip, take) = paginationRequest.GetPaginationValues();
        // Protection is always false because no project exists to check against; total is taken
        // before Skip and Take.
        return branches.Skip(skip).Take(take).Select(b => new GitBranchResource(b.ToShortName(), b.ToCanonicalName(), false))
            .ToPaginatedCollectionWithEmptyLinks(
                take,
                total);
    }
}
