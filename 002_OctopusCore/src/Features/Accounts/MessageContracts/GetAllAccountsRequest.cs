/*
 * Defines a space-scoped request for every account in a space, with no filters or paging, and the
 * response that returns them as a plain array.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class GetAllAccountsRequest : IRequest<GetAllAccountsRequest, GetAllAccountsResponse>,
                                     ISpaceScoped
{
    protected GetAllAccountsRequest()
    {
    }

    public GetAllAccountsRequest(
        SpaceId spaceId
    )
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
}

[MessageContract]
public class GetAllAccountsResponse
{
    protected GetAllAccountsResponse()
    {
    }

    public GetAllAccountsResponse(
        AccountResource[] accounts
    )
    {
        Accounts = accounts;
    }

    /// <summary>
    /// Starts as an empty array, so the property is non-null even when the protected constructor is
    /// used; the public constructor replaces it with the array passed in.
    /// </summary>
    [Required]
    public AccountResource[] Accounts { get; set; } = Array.Empty<AccountResource>();
}
