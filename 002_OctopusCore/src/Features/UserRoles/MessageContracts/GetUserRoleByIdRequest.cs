/*
 * System-scoped request for a single user role. The role is named by a required id, and the answer
 * is a GetUserRoleByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class GetUserRoleByIdRequest : IRequest<GetUserRoleByIdRequest, GetUserRoleByIdResponse>, ISystemScoped
{
    protected GetUserRoleByIdRequest() { }

    public GetUserRoleByIdRequest(UserRoleId id)
    {
        Id = id;
    }

    [Required]
    public UserRoleId Id { get; set; }
}
