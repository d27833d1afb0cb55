/*
 * Defines a field-less, system-scoped request for the current user and a reply holding one
 * required UserResource. That reply is built through its public constructor, since the
 * parameterless one is protected.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetCurrentUserRequest : IRequest<GetCurrentUserRequest, GetCurrentUserResponse>, ISystemScoped
{
    public GetCurrentUserRequest() { }
}

[MessageContract]
public class GetCurrentUserResponse
{
    protected GetCurrentUserResponse() { }

    public GetCurrentUserResponse(UserResource user)
    {
        User = user;
    }

    [Required]
    public UserResource User { get; set; }
}
