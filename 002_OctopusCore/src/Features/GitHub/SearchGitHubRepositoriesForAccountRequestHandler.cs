/*
 * Answers a paged search for repositories owned by one GitHub account, using the current user's
 * GitHub client. Handle checks the setting, gets the user client and calls
 * SearchRepositoriesForAccount. That method validates the input, converts skip and take into a
 * page number and page size, and builds an Octokit search request with or without a keyword. Forks
 * are always included. The found repositories are mapped with ToGitHubRepositoryResponse and
 * wrapped with the search's total count.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NCrontab.Advanced.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public class SearchGitHubRepositoriesForAccountRequestHandler : IHandleRequest<SearchGitHubRepositoriesForAccountRequest, PaginatedCollection<GitHubRepositoryResponse>>
{
    readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
    readonly IGitHubAppSettings gitHubAppSettings;

    public SearchGitHubRepositoriesForAccountRequestHandler(IGitHubAppUserTokenService gitHubAppUserTokenService, IGitHubAppSettings gitHubAppSettings)
    {
        this.gitHubAppUserTokenService = gitHubAppUserTokenService;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task<PaginatedCollection<GitHubRepositoryResponse>> Handle(SearchGitHubRepositoriesForAccountRequest request, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var client = await gitHubAppUserTokenService.GetUserClient(cancellationToken);
        var result = await SearchRepositoriesForAccount(client, request.AccountName, request.Keyword, request.Skip, request.Take, cancellationToken);

        // TotalCount covers every match of the search, not only the items on this page, so callers
        // can compute how many pages exist.
        return result.Items.Select(r => r.ToGitHubRepositoryResponse()).ToArray().ToPaginatedCollection(request.Take, result.TotalCount);
    }

    static async Task<Octokit.SearchRepositoryResult> SearchRepositoriesForAccount(Octokit.IGitHubClient client, string accountName, string keyword, int skip, int take, CancellationToken cancellationToken)
    {
        // A take above 100 is rejected here. A take of zero or less is rejected later by
        // FromSkipAndTake with an ArgumentException.
        if (take > 100)
        {
            throw new DomainException("Take cannot be greater than 100");
        }

        // Every request is scoped to this account through its User field, so a blank account name
        // is rejected.
        if (accountName.IsNullOrWhiteSpace())
        {
            throw new DomainException("Account name must be provided to search repositories.");
        }

        // For example, skip 40 and take 20 give page 3 with 20 results per page. Skip 30 with take
        // 20 throws a DomainException, because skip must be a multiple of take.
        var (startPage, pageSize) = GetStartPageAndPageSize(skip, take);

        // A blank keyword uses the parameterless request, so the search is limited only by user
        // and fork. Otherwise the keyword becomes the search term.
        var repositoryRequest = keyword.IsNullOrWhiteSpace()
            ? new Octokit.SearchRepositoriesRequest
            {
                User = accountName,
                Page = startPage,
                PerPage = pageSize,
                Fork = Octokit.ForkQualifier.IncludeForks
            }
            : new Octokit.SearchRepositoriesRequest(keyword)
            {
                User = accountName,
                Page = startPage,
                PerPage = pageSize,
                Fork = Octokit.ForkQualifier.IncludeForks
            };

        return await client.Search.SearchRepo(repositoryRequest);
    }

    /// <summary>
    /// This unwraps the nullable StartPage and PageSize from the ApiOptions that FromSkipAndTake
    /// returns into the plain ints the search request takes.
    /// </summary>
    static (int startPage, int pageSize) GetStartPageAndPageSize(int skip, int take)
    {
        var apiOptions = OctokitApiOptionsConverter.FromSkipAndTake(skip, take);
        if (!apiOptions.StartPage.HasValue || !apiOptions.PageSize.HasValue)
        {
            throw new DomainException("Invalid pagination parameters");
        }

        return (apiOptions.StartPage.Value, apiOptions.PageSize.Value);
    }
}
