using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.Rules.WhenAUserLogsOut;

/// <summary>
/// Runs on every node, so each node's own auth cache drops the permissions it holds for the user
/// who signed out.
/// </summary>
public class InvalidateAuthCacheForLoggedOutUser : IEventuallyHandleEventOnEveryNode<UserLoggedOutEvent>

{
    private readonly IAuthCache authCache;
    private readonly IReadOnlyDocumentStore<Core.Model.Users.User, UserId> userDocumentStore;

    public InvalidateAuthCacheForLoggedOutUser(IAuthCache authCache,
        IReadOnlyDocumentStore<Core.Model.Users.User, UserId> userDocumentStore)
    {
        this.authCache = authCache;
        this.userDocumentStore = userDocumentStore;
    }

    public async Task Handle(UserLoggedOutEvent e, CancellationToken cancellationToken)
    {
        // The user may already be gone by the time this runs on a given node, so a missing record
        // must be tolerated rather than treated as an error.
        var user = await userDocumentStore.GetOrNullAsync(e.UserId, cancellationToken);

        if (user == null)
            //User doesn't exist anymore so we can't ask AuthCache to invalidate User's permissions .
            //If this gets called on the selected node then we know that the cache has already cleared for this user, but the other nodes may not have.
            //If this gets called on any of the non-selected nodes then it's possible the selected node has already deleted the user.
            //No need to be alarmed though as this handler is to clear the cache where a user has been deleted but we don't want to stop them from logging out.
            return;
        authCache.InvalidateFor(user);
    }
}
