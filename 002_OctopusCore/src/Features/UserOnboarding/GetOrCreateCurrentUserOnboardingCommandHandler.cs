/*
 * Loads the onboarding record for the calling user, creating one when none exists, and returns it
 * as a resource. The handler first allocates an id. It then asks the onboarding store to get or
 * create a record keyed by the principal's user id, passing a loader that reads the User from the
 * user store and a factory that builds the new record from that user. The resulting record goes
 * through the resource creator into the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using Octopus.Core.Features.UserOnboarding.Mapping;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserOnboarding;

public class GetOrCreateCurrentUserOnboardingCommandHandler : IHandleCommand<GetOrCreateCurrentUserOnboardingCommand, GetOrCreateCurrentUserOnboardingResponse>
{
    readonly IDocumentStore<Core.Model.Users.UserOnboarding, UserOnboardingId> userOnboardingDocumentStore;
    readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
    readonly ICreateUserOnboardingResourceFromUserOnboarding resourceCreator;
    readonly IOctopusPrincipalInternal octopusPrincipal;

    public GetOrCreateCurrentUserOnboardingCommandHandler(
        IDocumentStore<Core.Model.Users.UserOnboarding, UserOnboardingId> userOnboardingDocumentStore,
        IReadOnlyDocumentStore<User, UserId> userDocumentStore,
        ICreateUserOnboardingResourceFromUserOnboarding resourceCreator,
        IOctopusPrincipalInternal octopusPrincipal)
    {
        this.userOnboardingDocumentStore = userOnboardingDocumentStore;
        this.octopusPrincipal = octopusPrincipal;
        this.resourceCreator = resourceCreator;
        this.userDocumentStore = userDocumentStore;
    }

    public async Task<GetOrCreateCurrentUserOnboardingResponse> Handle(GetOrCreateCurrentUserOnboardingCommand command, CancellationToken cancellationToken)
    {
        // The id is taken before GetOrCreate because the factory lambda returns the new record
        // directly and so cannot await the allocation itself.
        var userOnboardingId = await userOnboardingDocumentStore.AllocateId(cancellationToken);
        var userOnboarding = await userOnboardingDocumentStore.GetOrCreate(
            octopusPrincipal.Id.ToUserId(),
            (id, token) => userDocumentStore.GetAsync(id, token),
            user => new Core.Model.Users.UserOnboarding(userOnboardingId, user),
            cancellationToken);

        return new GetOrCreateCurrentUserOnboardingResponse(resourceCreator.Create(userOnboarding));
    }
}
