/*
 * Answers a request for the authentication providers shown on a user's page, together with whether
 * the current caller may edit that user's identities. Handle keeps only enabled providers, turns
 * each into its resource element and sorts them. It then asks a helper, which loads the user and
 * runs the update access check on a briefly altered user. The response carries the sorted list,
 * the edit flag and an empty link collection.
 */
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users;

public class GetUserAuthenticationProvidersRequestHandler : IHandleRequest<GetUserAuthenticationProvidersRequest, GetUserAuthenticationProvidersResponse>
{
    readonly IEnumerable<IAuthenticationProvider> authenticationProviders;
    readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
    readonly IAccessChecker<User> userAccessChecker;

    public GetUserAuthenticationProvidersRequestHandler(IEnumerable<IAuthenticationProvider> authenticationProviders,
                                                        IReadOnlyDocumentStore<User, UserId> userDocumentStore,
                                                        IAccessChecker<User> userAccessChecker)
    {
        this.authenticationProviders = authenticationProviders;
        this.userDocumentStore = userDocumentStore;
        this.userAccessChecker = userAccessChecker;
    }

    public async Task<GetUserAuthenticationProvidersResponse> Handle(GetUserAuthenticationProvidersRequest request, CancellationToken cancellationToken)
    {
        // OrderByDescending on a bool puts true first, so providers with IdentityType.Normal lead.
        // Within each group, providers with FormsLoginEnabled false sort before those with true,
        // and then by Name; a Normal provider therefore precedes any other kind whatever its name.
        var providerResources = authenticationProviders
            .Where(p => p.IsEnabled)
            .Select(p => p.GetAuthenticationProviderElement())
            .OrderByDescending(p => p.IdentityType == IdentityType.Normal)
            .ThenBy(p => p.FormsLoginEnabled)
            .ThenBy(p => p.Name)
            .ToList();

        var canEditUserIdentities = await CanCurrentUserEditIdentitiesForUser(request.UserId, cancellationToken);
        return new GetUserAuthenticationProvidersResponse(providerResources, canEditUserIdentities, new LinkCollection());
    }

    async Task<bool> CanCurrentUserEditIdentitiesForUser(UserId userId, CancellationToken cancellationToken)
    {
        // With no user id there is no user to check, so the flag is false and the store is never
        // queried.
        if (userId == null)
            return false;

        var user = await userDocumentStore.GetAsync(userId, cancellationToken);
        // A new identity with a random GUID makes the user's identities differ from what is
        // stored, so CanUpdate judges an identity change rather than an unchanged user.
        var identity = new Identity(Guid.NewGuid().ToString());
        user.AddIdentities(identity);

        var canEditUserIdentities = userAccessChecker.CanUpdate(user).IsAllowed;
        // The temporary identity is taken off again after the check, so the loaded user's
        // identities end as they were read.
        user.RemoveIdentity(identity);
        return canEditUserIdentities;
    }
}
