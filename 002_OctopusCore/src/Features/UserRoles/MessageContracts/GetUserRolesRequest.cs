/*
 * Request for a list of user roles, optionally filtered by ids and partial name and paged with
 * Skip and Take.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class GetUserRolesRequest : IRequest<GetUserRolesRequest, GetUserRolesResponse>, ISystemScoped, IOptionalPaginationRequest
{
    /// <summary>
    /// Defaults to an empty array, so the list is non-null unless a caller assigns null.
    /// </summary>
    [Optional] public IReadOnlyCollection<UserRoleId> Ids { get; set; } = Array.Empty<UserRoleId>();

    [Optional] public string? PartialName { get; set; }

    [PaginationSkipValidator] [PaginationSkipDescription] [Optional] public int? Skip { get; set; }

    [PaginationTakeValidator] [PaginationTakeDescription] [Optional] public int? Take { get; set; }
}
