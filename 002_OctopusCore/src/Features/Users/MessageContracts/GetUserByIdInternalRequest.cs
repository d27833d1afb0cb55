/*
 * Defines a request for one user by id that returns the IUser model rather than a resource. Unlike
 * GetUserByIdRequest, it does not implement ISystemScoped.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetUserByIdInternalRequest: IRequest<GetUserByIdInternalRequest, IUser>
{
    protected GetUserByIdInternalRequest()
    { }

    public GetUserByIdInternalRequest(UserId id)
    {
        Id = id;
    }

    [Required]
    public UserId Id { get; set; }
}
