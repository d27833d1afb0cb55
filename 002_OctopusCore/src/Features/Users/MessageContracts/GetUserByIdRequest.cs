/*
 * Defines a system-scoped request for one user by its required UserId and a reply wrapping that
 * user's UserResource. Both types keep their parameterless constructors protected, so callers
 * build them through the constructors that set the required value.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetUserByIdRequest: IRequest<GetUserByIdRequest, GetUserByIdResponse>, ISystemScoped
{
    protected GetUserByIdRequest()
    { }

    public GetUserByIdRequest(UserId id)
    {
        Id = id;
    }

    [Required]
    public UserId Id { get; set; }
}

[MessageContract]
public class GetUserByIdResponse
{
    protected GetUserByIdResponse()
    { }

    public GetUserByIdResponse(UserResource userResource)
    {
        UserResource = userResource;
    }

    [Required]
    public UserResource UserResource { get; set; }
}
