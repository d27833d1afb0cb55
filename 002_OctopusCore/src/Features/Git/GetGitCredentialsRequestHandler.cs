/*
 * Answers a paged query for space git credentials. It reads skip and take from the request,
 * filters stored credentials by partial name and sorts them by name. It then fetches one page
 * together with the total match count and wraps the mapped resources in a paginated collection
 * linked to the space's git credentials route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.Spaces;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.Git;

class GetGitCredentialsRequestHandler : IHandleRequest<GetGitCredentialsRequest, GetGitCredentialsResponse>
{
    readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;

    public GetGitCredentialsRequestHandler(IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
    }

    public async Task<GetGitCredentialsResponse> Handle(GetGitCredentialsRequest request, CancellationToken cancellationToken)
    {
        // The same skip and take drive both the store query and the paging data of the returned
        // collection.
        var (skip, take) = request.GetPaginationValues();

        // Ordering by name before paging gives a fixed order to page through, and matchingItems
        // counts every filtered credential, not only this page.
        var (credentials, matchingItems) = await gitCredentialDocumentStore
            .Query()
            .FilterByPartialName(request.Name)
            .OrderBy(credential => credential.Name)
            .ToListWithCountAsync(skip, take, cancellationToken);

        return new GetGitCredentialsResponse(
            credentials.Select(c => c.ToGitCredentialResource())
                .ToPaginatedCollection(
                    Route.Api.ForSpace(request.SpaceId).GitCredentials.Index,
                    skip,
                    take,
                    matchingItems,
                    request));
    }
}
