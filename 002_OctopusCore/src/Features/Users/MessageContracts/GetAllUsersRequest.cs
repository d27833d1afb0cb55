/*
 * Defines a field-less, system-scoped request for all users and a reply wrapping a required
 * UserResource array. The reply's parameterless constructor is protected, so it is built with the
 * array supplied.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetAllUsersRequest : IRequest<GetAllUsersRequest, GetAllUsersResponse>, ISystemScoped
{
    public GetAllUsersRequest() { }
}

[MessageContract]
public class GetAllUsersResponse
{
    protected GetAllUsersResponse() { }

    public GetAllUsersResponse(UserResource[] users)
    {
        Users = users;
    }

    [Required]
    public UserResource[] Users { get; set; }
}
