/*
 * Turns a list of PlatformHub account ids into id-and-name pairs for a BFF request. The handler
 * loads the accounts from the read-only document store and copies each one into an IdAndName entry
 * of the response.
 */
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts.PlatformHub;

public class GetPlatformHubAccountNamesBffRequestHandler : IHandleRequest<GetPlatformHubAccountNamesBffRequest, GetPlatformHubAccountNamesBffResponse>
{
    private readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountStore;

    public GetPlatformHubAccountNamesBffRequestHandler(IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountStore)
    {
        this.platformHubAccountStore = platformHubAccountStore;
    }

    public async Task<GetPlatformHubAccountNamesBffResponse> Handle(GetPlatformHubAccountNamesBffRequest request, CancellationToken cancellationToken)
    {
        // Reads with an all-permissions scope, giving its reason as text, so callers without
        // PlatformHubView can still look up names. request.Ids is an empty array unless the caller
        // sets it.
        var accounts = await platformHubAccountStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView").GetManyAsync(request.Ids, cancellationToken);
        return new GetPlatformHubAccountNamesBffResponse(accounts.Select(a => new GetPlatformHubAccountNamesBffResponse.IdAndName(a.Id, a.Name)).ToArray());
    }
}
