/*
 * Serves the space-scoped form of the repository listing by forwarding installation id, skip and
 * take as an unscoped request through the mediator, so the same listing logic produces the result.
 */
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public class GetGitHubRepositoriesForInstallationSpaceScopedRequestHandler(IMediator mediator) : IHandleRequest<GetGitHubRepositoriesForInstallationSpaceScopedRequest, GetGitHubRepositoriesForInstallationSpaceScopedResponse>
{
    private readonly IMediator mediator = mediator;

    public async Task<GetGitHubRepositoriesForInstallationSpaceScopedResponse> Handle(GetGitHubRepositoriesForInstallationSpaceScopedRequest request, CancellationToken cancellationToken)
    {
        var result = await mediator.Request(new GetGitHubRepositoriesForInstallationRequest(request.InstallationId, request.Skip, request.Take), cancellationToken);
        // The paginated collection is flattened into a response holding the items as a list plus
        // page size, total count and page count.
        return new GetGitHubRepositoriesForInstallationSpaceScopedResponse(result.Items.ToList(), result.ItemsPerPage, result.TotalResults, result.NumberOfPages);
    }
}
