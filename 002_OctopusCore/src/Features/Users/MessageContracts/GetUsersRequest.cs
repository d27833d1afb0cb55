/*
 * Defines a system-scoped, optionally paginated request for users and a reply carrying a
 * ResourceCollection of UserResource. The request can be narrowed by an optional service-account
 * flag and an optional text filter. Skip and Take are nullable, so either may be left out, and
 * their validator and description attributes come from the shared pagination support.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetUsersRequest :
    IRequest<GetUsersRequest, GetUsersResponse>,
    IOptionalPaginationRequest,
    ISystemScoped
{
    [Optional]
    public bool? IsServiceAccount { get; set; }
    [Optional]
    public string? Filter { get; set; }
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

[MessageContract]
public class GetUsersResponse
{
    protected GetUsersResponse() { }

    public GetUsersResponse(ResourceCollection<UserResource> users)
    {
        Users = users;
    }

    [Required]
    public ResourceCollection<UserResource> Users { get; set; }
}
