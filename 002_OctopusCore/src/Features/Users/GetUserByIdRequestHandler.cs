/*
 * Loads one user by id from the read-only document store for two request types. The public request
 * maps the user to a resource through the resource creator. The internal request returns the
 * stored user itself as IUser, so internal callers get the domain object without any mapping.
 */
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users;

public class GetUserByIdRequestHandler : IHandleRequest<GetUserByIdRequest,
    GetUserByIdResponse>, IHandleRequest<GetUserByIdInternalRequest, IUser>
{
    readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
    readonly ICreateUserResourceFromUser userResourceCreator;

    public GetUserByIdRequestHandler(IReadOnlyDocumentStore<User, UserId> userDocumentStore,
                                     ICreateUserResourceFromUser userResourceCreator)
    {
        this.userDocumentStore = userDocumentStore;
        this.userResourceCreator = userResourceCreator;
    }

    public async Task<GetUserByIdResponse> Handle(GetUserByIdRequest request, CancellationToken cancellationToken)
    {
        var user = await userDocumentStore.GetAsync(request.Id, cancellationToken);
        return new GetUserByIdResponse(userResourceCreator.Create(user));
    }

    /// <summary>
    /// Same lookup as the public handler; no resource shaping is applied here.
    /// </summary>
    public async Task<IUser> Handle(GetUserByIdInternalRequest request, CancellationToken cancellationToken)
    {
        var user = await userDocumentStore.GetAsync(request.Id, cancellationToken);
        return user;
    }
}
