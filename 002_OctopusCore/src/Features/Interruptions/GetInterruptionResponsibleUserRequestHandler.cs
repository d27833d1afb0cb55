/*
 * Looks up the interruption named by the request and returns the user resource of whoever is
 * responsible for it. If there is no such user, it returns a response whose Resource is null. The
 * interruption store, user store and resource creator are injected once and only read from in
 * Handle.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Interruptions;

public class GetInterruptionResponsibleUserRequestHandler : IHandleRequest<GetInterruptionResponsibleUserRequest, GetInterruptionResponsibleUserResponse>
{
    readonly IReadOnlyDocumentStore<Interruption, string> interruptionStore;
    readonly IReadOnlyDocumentStore<User, UserId> userStore;
    readonly ICreateUserResourceFromUser userResourceCreator;

    public GetInterruptionResponsibleUserRequestHandler(IReadOnlyDocumentStore<Interruption, string> interruptionStore, IReadOnlyDocumentStore<User, UserId> userStore, ICreateUserResourceFromUser userResourceCreator)
    {
        this.interruptionStore = interruptionStore;
        this.userStore = userStore;
        this.userResourceCreator = userResourceCreator;
    }

    /// <summary>
    /// The interruption is awaited first because the user lookup depends on its ResponsibleUserId.
    /// </summary>
    public async Task<GetInterruptionResponsibleUserResponse> Handle(GetInterruptionResponsibleUserRequest request, CancellationToken cancellationToken)
    {
        var interruption = await interruptionStore.GetAsync(request.Id, cancellationToken);

        // A null, empty or whitespace-only ResponsibleUserId means no one has taken
        // responsibility, so the user store is not queried.
        if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
        {
            var responsibleUser = await userStore.GetOrNullAsync(interruption.ResponsibleUserId.ToUserId(), cancellationToken);
            // A responsible id that does not resolve to a user falls through to the same
            // null-resource response as an unassigned interruption.
            if (responsibleUser != null)
            {
                UserResource resource = userResourceCreator.Create(responsibleUser);
                return new GetInterruptionResponsibleUserResponse { Resource = resource };
            }
        }

        return new GetInterruptionResponsibleUserResponse { Resource = null };
    }
}
